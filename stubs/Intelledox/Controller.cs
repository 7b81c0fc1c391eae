// Stand-in for Infiniti's controllers (Intelledox.Controller): the host's users, options and connector settings, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Intelledox.Model;

namespace Intelledox.Controller
{
    public static class UserController
    {
        private static readonly Dictionary<Guid, User> Users = new Dictionary<Guid, User>();

        public static void AddUser(User user)
        {
            Users[user.UserGuid] = user;
        }

        public static User GetUser(Guid userGuid)
        {
            User user;
            return Users.TryGetValue(userGuid, out user) ? user : null;
        }
    }

    public static class GlobalOptionsController
    {
        private static readonly Dictionary<Guid, string> ProduceUrls = new Dictionary<Guid, string>();

        public static void SetProduceUrl(Guid businessUnitGuid, string url)
        {
            ProduceUrls[businessUnitGuid] = url;
        }

        /// <summary>The business unit's Produce site URL; the host keeps one, whatever the flag asks.</summary>
        public static string GetProduceUrl(Guid businessUnitGuid, bool secure)
        {
            return ProduceUrls[businessUnitGuid];
        }
    }

    /// <summary>The connector settings registry: types, their elements with defaults, and values per business unit.</summary>
    public static class ConnectorSettingsElementTypeController
    {
        public static readonly Dictionary<Guid, string> ConnectorSettingsTypes = new Dictionary<Guid, string>();
        public static readonly Dictionary<Guid, ConnectorSettingsElementType> ElementTypes = new Dictionary<Guid, ConnectorSettingsElementType>();
        private static readonly Dictionary<Tuple<Guid, Guid>, string> Values = new Dictionary<Tuple<Guid, Guid>, string>();

        internal static void RegisterType(Guid typeId, string name)
        {
            ConnectorSettingsTypes[typeId] = name;
        }

        internal static void RegisterElementType(Guid id, Guid typeId, string name, bool encrypt, int order, string defaultValue)
        {
            ElementTypes[id] = new ConnectorSettingsElementType { Id = id, ConnectorSettingsTypeId = typeId, Name = name, Encrypt = encrypt, SortOrder = order, DefaultValue = defaultValue };
        }

        public static void SetElementValue(Guid businessUnitGuid, Guid elementTypeId, string value)
        {
            Values[Tuple.Create(businessUnitGuid, elementTypeId)] = value;
        }

        public static ConnectorSettingsElementTypeCollection GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid typeId)
        {
            var result = new ConnectorSettingsElementTypeCollection();
            foreach (var type in ElementTypes.Values.Where(t => t.ConnectorSettingsTypeId == typeId).OrderBy(t => t.SortOrder))
            {
                string value;
                if (!Values.TryGetValue(Tuple.Create(businessUnitGuid, type.Id), out value))
                {
                    value = type.DefaultValue;
                }
                result.Add(type.Id, new ConnectorSettingsElementType { Id = type.Id, ConnectorSettingsTypeId = typeId, Name = type.Name, Encrypt = type.Encrypt, SortOrder = type.SortOrder, DefaultValue = type.DefaultValue, ElementValue = value });
            }
            return result;
        }
    }
}
