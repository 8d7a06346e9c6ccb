/*
 * Turns a stored chart row into an export model by copying its columns, then adding data read from
 * its Detail JSON and from the database. The constructor reads a main datasource id and related
 * ids from Detail, looks each one up in the data sources table, and keeps the ones it finds as
 * DatasourceInfo entries. Custom charts also get the name of the custom chart whose key equals
 * Type.
 */
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Web.api
{
    public class ChartExportModel
    {
        public ChartExportModel(){

        }
        public ChartExportModel(tbl_Charts m,int chartInPageId){
            Id = m.Id;
            Hierarchies = m.Hierarchies;
            SeriesLevel = m.SeriesLevel;
            Provisions = m.Provisions;
            CubeName = m.CubeName;
            IsCustom = m.IsCustom;
            Kpis = m.Kpis;
            Measurs = m.Measurs;
            Name = m.Name;
            Trash = m.Trash;
            Type = m.Type;
            Uniquename = m.Uniquename;
            Detail = m.Detail;
            Description = m.Description;
            ExportApi = m.ExportApi;
            // The anonymous template only sets the shape and types to parse; its values are never
            // used. For example, {"datasourceId":5,"relatedDatasource":[7,5]} yields the list
            // [5,7,5].
            var detail = JsonConvert.DeserializeAnonymousType(m.Detail,new {datasourceId = 1,relatedDatasource = new int[] { 1 } });
            List<int> list = new List<int>();
            // A datasourceId of zero or below is skipped, but related ids are added without
            // filtering and duplicates are kept.
            if (detail != null && detail.datasourceId > 0) {
                list.Add(detail.datasourceId);
            }

            if (detail?.relatedDatasource != null) {
                list.AddRange(detail.relatedDatasource);
            }
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities()) {
                // Runs one query per id, in list order, so a repeated id appears twice in the
                // output.
                Datasources = list.Select(item => {
                    var singleDatasource = db.tbl_DataSources.FirstOrDefault(d => d.Id == item);
                    // Ids that match no row are dropped by the Where below.
                    if (singleDatasource == null) return null;
                    return new DatasourceInfo() {
                        id = (int)singleDatasource.Id,
                        oldId = (int)singleDatasource.Id,
                        name = singleDatasource.Name,
                    };
                }).Where(d=>d != null).ToList();
                if (IsCustom) {
                    // Find returns null when no custom chart has this Type; the name is then left
                    // unset.
                    customChartName = db.tbl_CustomCharts.Find(Type)?.Name;
                }
            }
            ChartInPageId = chartInPageId;
        }
        public string CubeName { get; set; }
        public bool IsCustom { get; set; }
        public bool check { get; set; }
        public string Kpis { get; set; }
        public string Measurs { get; set; }
        public string Name { get; set; }
        public bool Trash { get; set; }
        public int Type { get; set; }
        public string Uniquename { get; set; }
        public string Detail { get; set; }
        public string Description { get; set; }
        public bool ExportApi { get; set; }
        public int Id { get; set; }
        public string Hierarchies { get; set; }
        public string SeriesLevel { get; set; }
        public string Provisions { get; set; }
        public List<DatasourceInfo> Datasources { get; set; }
        public int ChartInPageId { get; set; }
        public string customChartName { get; set; }
    }

    public class DatasourceInfo
    {
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The constructor sets oldId equal to id, and isChanged is left false.
        /// </summary>
        public int oldId { get; set; }
        public bool isChanged { get; set; }
    }
}
