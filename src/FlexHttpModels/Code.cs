/*
 * Request body for sending an IR code. It is posted as JSON to the sendir endpoint of IR port 1
 * unless setIrPort picks another port; for example, setIrPort(3) makes the path
 * /api/v1/irports/3/sendir.
 */
using jallano.FlexHttpModels;

namespace jallano.FlexHttpModels
{

    public class Code : PostableModel
    {
        private string path = "/api/v1/irports/1/sendir";

        protected override string PATH
        {
            get
            {
                return path;
            }
        }

        public int frequency { get; set; }
        public string irCode { get; set; }
        public string preamble { get; set; }
        public int repeat { get; set; }

        public void setIrPort(int irport)
        {
            path = "/api/v1/irports/" + irport + "/sendir";
        }
    }
}
