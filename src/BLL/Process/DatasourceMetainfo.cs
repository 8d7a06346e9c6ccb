using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// What a data source's editor records about it besides its connection (tbl_DataSources.MetaInfo).
    /// </summary>
    public class DatasourceMetainfo
    {
        public const int MaxDescription = 4000;

        /// <summary>
        /// The source reads from the program's own database instead of a server of its own.
        /// </summary>
        public bool useDefaultDb { get; set; }
        public string description { get; set; }
        public string owner { get; set; }

        public class State
        {
            public bool IsValid { get; set; }
            public string Message { get; set; }
        }

        public State isValide()
        {
            if ((description?.Length ?? 0) > MaxDescription)
                return new State { IsValid = false, Message = "توضیحات منبع داده نباید بیش از " + MaxDescription + " نویسه باشد" };
            return new State { IsValid = true, Message = "" };
        }

        public string Encode()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// The metainfo of a stored text; an empty one for an empty text.
        /// </summary>
        public static DatasourceMetainfo Decoder(string text)
        {
            return string.IsNullOrEmpty(text) ? new DatasourceMetainfo() : JsonConvert.DeserializeObject<DatasourceMetainfo>(text);
        }
    }
}
