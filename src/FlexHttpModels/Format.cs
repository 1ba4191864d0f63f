/*
 * Has no public properties, so Post or Put sends an empty JSON object to the disk format endpoint.
 */
using jallano.FlexHttpModels;

namespace jallano.FlexHttpModels
{
    public class Format : PostableModel
    {
        protected override string PATH
        {
            get { return "/api/v1/disk/format/"; }
        }
    }
}
