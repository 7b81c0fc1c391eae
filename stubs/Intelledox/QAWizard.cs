// Stand-in for Infiniti's form session (Intelledox.QAWizard): the wizard's metadata and messages, and its documents.
using System.Collections.Generic;
using Intelledox.Model;

namespace Intelledox.QAWizard
{
    public class WizardSession
    {
        public List<MetaData> Metadata { get; } = new List<MetaData>();
        public List<Message> Messages { get; } = new List<Message>();
    }

    public class MetaData
    {
        public string ID { get; set; }
        public object Value { get; set; }
    }

    /// <summary>A document the form produced.</summary>
    public class Document
    {
        public string DisplayName { get; set; }
        public string Extension { get; set; }
        public byte[] Content { get; set; }
    }
}
