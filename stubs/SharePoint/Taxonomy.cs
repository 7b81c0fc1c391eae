// Stand-in for SharePoint's managed metadata client API (Microsoft.SharePoint.Client.Taxonomy): a term store per site, its term sets and terms, and taxonomy fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession : ClientObject
    {
        public static TaxonomySession GetTaxonomySession(ClientContext context)
        {
            return new TaxonomySession { Parent = context.Web };
        }

        public TermStore GetDefaultSiteCollectionTermStore()
        {
            return Site.TermStore;
        }
    }

    /// <summary>A term store: new term sets and terms stay uncommitted until CommitAll.</summary>
    public class TermStore : ClientObject
    {
        internal readonly List<TermSet> TermSets = new List<TermSet>();
        private readonly List<Action> uncommitted = new List<Action>();

        public TermSet GetTermSet(Guid termSetId)
        {
            return TermSets.FirstOrDefault(s => s.Id == termSetId)
                ?? new TermSet(this, termSetId) { Missing = new ServerException("Term set '" + termSetId + "' was not found.", "System.ArgumentException") };
        }

        /// <summary>Lays out a term set (in the real store, a term group creates it).</summary>
        public TermSet CreateTermSet(Guid newTermSetId)
        {
            var termSet = new TermSet(this, newTermSetId);
            Stage(() => TermSets.Add(termSet));
            return termSet;
        }

        public void CommitAll()
        {
            Request(() =>
            {
                uncommitted.ForEach(change => change());
                uncommitted.Clear();
            });
        }

        internal void Stage(Action change)
        {
            Request(() => uncommitted.Add(change));
        }
    }

    public class TermSet : ClientObject
    {
        internal readonly List<Term> Terms = new List<Term>();

        internal TermSet(TermStore store, Guid id)
        {
            Parent = store;
            Id = id;
        }

        public Guid Id { get; }

        /// <summary>The terms whose label is the one asked for, case aside.</summary>
        public TermCollection GetTerms(LabelMatchInformation labelMatchInformation)
        {
            var terms = new TermCollection { Parent = this };
            // Lcid and TrimUnavailable are ignored here, so the label matches in any language and
            // unavailable terms are kept, unlike the real GetTerms.
            Request(() => terms.Items.AddRange(Terms.Where(t => t.Name.Equals(labelMatchInformation.TermLabel, StringComparison.OrdinalIgnoreCase))));
            return terms;
        }

        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            // The lcid is ignored here, whereas the real CreateTerm gives the term its label in
            // that language.
            var term = new Term { Parent = this, Name = name, Id = newTermId };
            ((TermStore)Parent).Stage(() => Terms.Add(term));
            return term;
        }
    }

    public class Term : ClientObject
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
    }

    public class LabelMatchInformation
    {
        public LabelMatchInformation(ClientContext context)
        {
        }

        public int Lcid { get; set; }
        public bool TrimUnavailable { get; set; }
        public string TermLabel { get; set; }
    }

    /// <summary>A managed metadata field: a value stays only for a term of its term set.</summary>
    public class TaxonomyField : Field
    {
        public TaxonomyField(string internalName, bool allowMultipleValues, Guid termSetId)
            : base(internalName, allowMultipleValues ? "TaxonomyFieldTypeMulti" : "TaxonomyFieldType")
        {
            TermSetId = termSetId;
        }

        public Guid TermSetId { get; }

        public void SetFieldValueByValue(ListItem item, TaxonomyFieldValue taxValue)
        {
            Request(() => item[InternalName] = IsTerm(taxValue) ? taxValue : null);
        }

        public void SetFieldValueByValueCollection(ListItem item, TaxonomyFieldValueCollection taxValueCollection)
        {
            Request(() => item[InternalName] = taxValueCollection.Where(IsTerm).ToArray());
        }

        private bool IsTerm(TaxonomyFieldValue value)
        {
            Guid termId;
            return Guid.TryParse(value.TermGuid, out termId) && Site.TermStore.GetTermSet(TermSetId).Terms.Any(t => t.Id == termId);
        }
    }

    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
        public string TermGuid { get; set; }
        public int WssId { get; set; }

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>Values read from the "WssId;#Label|TermGuid;#..." text of a multi-value field.</summary>
    public class TaxonomyFieldValueCollection : IEnumerable<TaxonomyFieldValue>
    {
        private readonly List<TaxonomyFieldValue> values = new List<TaxonomyFieldValue>();

        public TaxonomyFieldValueCollection(ClientContext context, string fieldValue, Field fieldSchema)
        {
            var parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (var i = 0; i + 1 < parts.Length; i += 2)
            {
                var term = parts[i + 1].Split('|');
                values.Add(new TaxonomyFieldValue { WssId = int.Parse(parts[i]), Label = term[0], TermGuid = term[1] });
            }
        }

        public IEnumerator<TaxonomyFieldValue> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
