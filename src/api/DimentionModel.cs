/*
 * Carries a dimension's id, name and description, either left unset by the parameterless
 * constructor or copied from a kpi_Dimentions entity.
 */
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Web.Http;
using System.Web.Optimization;
using System.Web.Security;
using System.Web.UI;
using System.Web.Mvc;
using Newtonsoft.Json;
using DTO.MessageModels;
using DTO.ResultModel;

namespace Web.api
{
    public class DimentionModel
    {
        public DimentionModel()
        {

        }
        /// <summary>
        /// Copies only Id, Name and Desc; a null item throws NullReferenceException at the first
        /// read.
        /// </summary>
        public DimentionModel(EDMs.kpi_Dimentions item)
        {
            id = item.Id;
            name = item.Name;
            desc = item.Desc;
        }
        public int id { set; get; }
        public string name { set; get; }
        public string desc { set; get; }

    }
}
