// Stand-in for Infiniti's action plug-in API (Intelledox.Action): the base class, what a run is handed, and its result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI.WebControls;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Intelledox.Action
{
    public abstract class ActionProvider
    {
        /// <summary>Registered action types: id to name.</summary>
        public static readonly Dictionary<Guid, string> ActionTypes = new Dictionary<Guid, string>();

        /// <summary>Registered action attributes: action type id to the attributes' names, in order.</summary>
        public static readonly Dictionary<Guid, List<string>> ActionAttributes = new Dictionary<Guid, List<string>>();

        protected void RegisterActionType(Guid actionTypeId, string name, bool customUI)
        {
            ActionTypes[actionTypeId] = name;
            ActionAttributes[actionTypeId] = new List<string>();
        }

        protected void RegisterActionAttribute(Guid actionTypeId, Guid attributeId, string name, int elementLimit, bool required)
        {
            ActionAttributes[actionTypeId].Add(name);
        }

        protected void RegisterConnectorSettingsType(Guid typeId, string name)
        {
            ConnectorSettingsElementTypeController.RegisterType(typeId, name);
        }

        protected void RegisterConnectorSettingsElementType(Guid id, Guid typeId, string name, bool encrypt, int order, string defaultValue)
        {
            ConnectorSettingsElementTypeController.RegisterElementType(id, typeId, name, encrypt, order, defaultValue);
        }

        public abstract Guid ActionTypeID();
        public abstract WebControl CustomUI(ActionProperties properties);
        public abstract ActionResult Run(ActionProperties properties);
        public abstract bool SupportsRun();
        public abstract bool SupportsUI();
    }

    /// <summary>What the host hands an action's run: its inputs, the documents and the wizard session.</summary>
    public class ActionProperties
    {
        public Guid BusinessUnitGuid { get; set; }
        public List<ActionInput> ActionInputs { get; } = new List<ActionInput>();
        public List<Document> Documents { get; } = new List<Document>();
        public WizardSession Wizard { get; } = new WizardSession();

        public Stream GetDocumentStream(Document document)
        {
            return new MemoryStream(document.Content, false);
        }

        public void AddMessage(string message, string source)
        {
            Wizard.Messages.Add(new Message(message, MessageLevel.Error, source));
        }
    }

    public enum ActionResultType
    {
        Success,
        Failure
    }

    public class ActionResult
    {
        public ActionResultType Result { get; set; }
    }
}

namespace Intelledox.QAWizard.Design
{
    /// <summary>An action attribute's value for one run.</summary>
    public class ActionInput
    {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
    }
}
