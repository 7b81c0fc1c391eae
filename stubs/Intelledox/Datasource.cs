// Stand-in for Infiniti's data source plug-in API (Intelledox.Datasource): the base class and filter types that src/ uses.
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Data;
using Intelledox.Controller;

namespace Intelledox.Datasource
{
    public abstract class DatasourceProvider : ProviderBase
    {
        /// <summary>The host's event log: each entry as "[level] message".</summary>
        public static readonly List<string> EventLog = new List<string>();

        public static void LogEvent(string message, int level)
        {
            EventLog.Add("[" + level + "] " + message);
        }

        protected void RegisterConnectorSettingsType(Guid typeId, string name)
        {
            ConnectorSettingsElementTypeController.RegisterType(typeId, name);
        }

        protected void RegisterConnectorSettingsElementType(Guid id, Guid typeId, string name, bool encrypt, int order, string defaultValue)
        {
            ConnectorSettingsElementTypeController.RegisterElementType(id, typeId, name, encrypt, order, defaultValue);
        }

        public abstract DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract ObjectType[] ObjectTypes();
        public abstract bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication);
        public abstract bool CanUpdate { get; }
        public abstract bool CanInsert { get; }
    }

    public enum ClauseType { Comparison, ANDs, ORs }

    public enum ComparisonType { Equal, NotEqual, GreaterThan, GreaterThanEqual, LessThan, LessThanEqual, Contains, Like, OverlapAvailable }

    /// <summary>A filter tree: a comparison, or ANDs/ORs of sub-filters.</summary>
    public class DataFilter
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public ComparisonType CompareType { get; set; }
        public ClauseType DataFilterType { get; set; }
        public List<DataFilter> SubFilters { get; } = new List<DataFilter>();

        public DataFilter FindByFieldName(string fieldName)
        {
            if (DataFilterType == ClauseType.Comparison && string.Equals(FieldName, fieldName, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }
            foreach (var subFilter in SubFilters)
            {
                var found = subFilter.FindByFieldName(fieldName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class ObjectType
    {
        public ObjectType(Guid id, string name, bool canWrite, bool canFilter)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }
        public string Name { get; }
    }
}
