// Stand-in for Infiniti's model types (Intelledox.Model): users, messages and connector settings.
using System;
using System.Collections.Generic;

namespace Intelledox.Model
{
    public class User
    {
        public Guid UserGuid { get; set; }
        public Guid BusinessUnitGuid { get; set; }
    }

    public enum MessageLevel { Info, Warning, Error }

    public class Message
    {
        public Message(string text, MessageLevel level, string source)
        {
            Text = text;
            Level = level;
            Source = source;
        }

        public string Text { get; }
        public MessageLevel Level { get; }
        public string Source { get; }
    }

    /// <summary>A registered connector setting and its value for one business unit.</summary>
    public class ConnectorSettingsElementType
    {
        public Guid Id { get; set; }
        public Guid ConnectorSettingsTypeId { get; set; }
        public string Name { get; set; }
        public bool Encrypt { get; set; }
        public int SortOrder { get; set; }
        public string DefaultValue { get; set; }
        public string ElementValue { get; set; }
    }

    public class ConnectorSettingsElementTypeCollection : Dictionary<Guid, ConnectorSettingsElementType>
    {
    }
}
