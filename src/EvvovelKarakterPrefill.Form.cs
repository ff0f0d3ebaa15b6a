/*
 * Declares the output fields of a single-input prefill integration and gives named access to
 * values in the open document. Each Element reads and writes the document's Values entry on every
 * access, so the document field must be assigned before any element property is used.
 */
using System;
using System.Linq;
using eDocument.Controls;

namespace EVVOVEL {
	public partial class EvvovelKarakterPrefill : SingleInputPrefillIntegrationBase<EvvovelKarakterPrefill.OutputValues>
	{
		public enum OutputValues
		{
			Karakter,
			Emnekode,
			Emnenavn,
			Enhet,
            Enhet_institusjon,
            Enhet_fakultet,
            Enhet_institutt,
            Enhet_gruppe,
            Enhet_akronym,
			Sensor,
            Saksbehandlere,
            FristStatus
		}

		private bool haveErrors;
		private string lastErrorMessage;

		// The open document, set at the top of Trigger.
		[NonSerialized]
		private PrefillIntegrationContext document;

		/// <summary>
		/// Each access builds a new Element, so nothing is cached and every read sees the
		/// document's current value.
		/// </summary>
		private Element eKSKO => PopulateField("eKSKO");
		private Element textOutput => PopulateField("textOutput");
		private Element erorOutput => PopulateField("erorOutput");

		/// <summary>
		/// Yields null when no input field is set, so callers must check before reading Value.
		/// </summary>
		private Element PopulateInputFieldValue() => InputField == null ? null : PopulateField(InputField.Name);

		private Element PopulateField(string code) => new Element(document, code);

		private void Output(Element first, Element second, Element third, Element fourth, string text)
		{
			// Every argument must be non-null; a missing value prints as empty, e.g. "Saved
			// eKSKO=, textOutput=A, ...".
			Console.WriteLine(text + " " + string.Join(", ", new[] { first, second, third, fourth }.Select(e => e.Name + "=" + e.Value)));
		}

		// An element of the open document, known by its name.
		private sealed class Element
		{
			private readonly PrefillIntegrationContext document;

			public Element(PrefillIntegrationContext document, string name)
			{
				this.document = document;
				Name = name;
			}

			public string Name { get; }

			// null where the document has no such element; setting it writes the document.
			public string Value
			{
				get { return document.Values.TryGetValue(Name, out var value) ? value : null; }
				// Adds the entry when absent and overwrites it otherwise.
				set { document.Values[Name] = value; }
			}

			public string Text => Value;
		}
    }
}
