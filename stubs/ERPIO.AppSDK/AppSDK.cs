// Stand-in for the host program's SDK (ERPIO.AppSDK), which no registry serves: a plain
// replacement holding only the types and members that the plug-in e1_pripsano uses.
using System;
using System.Collections.Generic;
using System.Data;

namespace ERPIO.AppSDK.Shared.Enums
{
    public enum enDataType { String, Int, Decimal }

    public enum enSQLConnectionType { Local }
}

namespace ERPIO.AppSDK.Shared.Models
{
    using ERPIO.AppSDK.Shared.Enums;

    public class EParams1
    {
        public string ParName { get; set; }
        public string ValName { get; set; }
        public object Val { get; set; }
        public enDataType DType { get; set; }
    }

    public class ParamsObject1
    {
        public List<EParams1> Params { get; set; }
    }

    public class PluginRequest1
    {
        public Guid PluginGIDModel { get; set; }
        public Guid PluginGIDAction { get; set; }
        public ParamsObject1 Params { get; set; }
        public string SQLcmd { get; set; }
    }

    public class PluginProvider1
    {
        public Guid PluginGIDModel { get; set; }
        public string PubName { get; set; }
        public string SysName { get; set; }
        public string Description { get; set; }
        public ParamsObject1 AvailableParams { get; set; }
        public List<PluginProvider1> AvailableActions { get; set; }
    }
}

namespace ERPIO.AppSDK.Shared.Interfaces
{
    using ERPIO.AppSDK.Shared.Enums;

    public interface ISQLData
    {
        int ExecuteCommand(enSQLConnectionType connection, string sql, Dictionary<string, object> parameters);
    }

    public interface IPluginHost
    {
        ISQLData SQLData { get; }
    }
}

namespace ERPIO.AppSDK.Shared.Plugins.Interfaces
{
    using ERPIO.AppSDK.Shared.Interfaces;
    using ERPIO.AppSDK.Shared.Models;

    public interface IgwPlugin1
    {
        string PluginVersion { get; }
        Guid PluginGID { get; }
        string PluginName { get; }
        string PluginDescription { get; }
        List<PluginProvider1> GetAvailableModels(IPluginHost IHost);
        DataSet GetDataTable(PluginRequest1 request, IPluginHost IHost);
        void RunPluginConfiguration(IPluginHost IHost);
        void SetLargeDataTable(PluginRequest1 request, DataTable tab, IPluginHost IHost);
    }
}
