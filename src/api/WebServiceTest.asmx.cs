/*
 * Exposes a SOAP web method that takes no input and always returns the same four records, each
 * with a string name and a string age.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Services;

namespace Web.api
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class WebServiceTest : System.Web.Services.WebService
    {

        [WebMethod]
        public List<Model> HelloWorld()
        {
            return new List<Model>()
            {
                new Model{Name="ali" ,Age="12"},
                new Model{Name="naghi" ,Age="11"},
                new Model{Name="taghi" ,Age="14"},
                new Model{Name="saleh" ,Age="15"}
            };
        }
        public class Model
        {
            public string Name { get; set; }
            /// <summary>
            /// Age is a string, so it is serialized as text rather than as a number.
            /// </summary>
            public string Age { get; set; }
        }
    }
}
