/*
 * Carries a web-service source between the editor and storage. The parameterless constructor
 * serves model binding, and the other builds the model from a stored source row and its decoded
 * WebResourceDetail. WebSchemaV2 later reads its request and parsing settings from this model.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using EDMs;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// The editor's model of a web-service source: the request to send (url, method, body,
    /// headers, credentials) and how to read its answer (type, path).
    /// </summary>
    public class WebResourceModel
    {
        public long? id { get; set; }
        public bool isEdit { get; set; }
        public bool isTest { get; set; }
        [Required]
        public string name { get; set; }
        [Required]
        public string url { get; set; }
        /// <summary>
        /// JSON and GET are defaults only for a model made with the parameterless constructor. The
        /// loading constructor copies the stored values even when they are null, and WebSchemaV2
        /// then falls back to JSON and GET on its own.
        /// </summary>
        public string type { get; set; } = "JSON";
        public string method { get; set; } = "GET";
        public string path { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string body { get; set; }
        public string contentType { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public int? packageId { get; set; }
        public int ModelType { get; set; }
        public int autoRefresh { get; set; }
        public string Schedule { get; set; }
        public List<string> RolesActions { get; set; }
        public bool saveData { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public DatasourceMetainfo metainfo { get; set; }
        public IntervalFetchModel intervalFetch { get; set; }
        public FetchLoopModel fetchLoop { get; set; }

        public WebResourceModel()
        {
        }

        public WebResourceModel(WebResourceDetail detail, tbl_DataSources ds)
        {
            // A null detail is replaced by an empty one, so the copies below read its defaults
            // instead of throwing.
            detail = detail ?? new WebResourceDetail();
            id = ds?.Id;
            // With no stored source the model is a new one: id null, isEdit false, and ModelType
            // and autoRefresh 0.
            isEdit = ds != null;
            name = ds?.Name;
            packageId = ds?.PackageId;
            ModelType = ds?.ModelType ?? 0;
            autoRefresh = ds?.AutoReresh ?? 0;
            Schedule = ds?.Schedule;
            metainfo = DatasourceMetainfo.Decoder(ds?.MetaInfo);
            url = detail.Url;
            type = detail.Type;
            method = detail.method;
            path = detail.path;
            username = detail.username;
            password = detail.password;
            body = detail.body;
            contentType = detail.contentType;
            headers = detail.headers;
            ColumnStoreIndex = detail.ColumnStoreIndex;
            intervalFetch = detail.intervalFetch;
            fetchLoop = detail.fetchLoop;
        }
    }
}
