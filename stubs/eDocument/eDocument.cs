// Stand-in for the eDocument SDK, the host's library that the operations are built against: only the members that the
// EVVOVEL operations and the example call. The eDocument server and designer are not rebuilt here.
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Linq;
using System.Threading.Tasks;

namespace eDocument.Controls
{
	[AttributeUsage(AttributeTargets.Class)]
	public class CustomFieldAttribute : Attribute
	{
		public CustomFieldAttribute(string name, Type propertyGridObjectType)
		{
			Name = name;
			PropertyGridObjectType = propertyGridObjectType;
		}

		public string Name { get; }
		public Type PropertyGridObjectType { get; }
	}

	// An element of a form, known by its name.
	public interface IInput
	{
		string Name { get; }
	}

	public class Input : IInput
	{
		public Input(string name) { Name = name; }

		public string Name { get; }
	}

	// The open document: each element's value by element name, and the options (text, value) added to each element.
	public class PrefillIntegrationContext
	{
		public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
		public Dictionary<string, List<KeyValuePair<string, string>>> Options { get; } = new Dictionary<string, List<KeyValuePair<string, string>>>();
	}

	public class PrefillIntegrationOutputField<T>
	{
		public PrefillIntegrationOutputField(T outputValue, IInput element)
		{
			OutputValue = outputValue;
			Element = element;
		}

		public T OutputValue { get; set; }
		public IInput Element { get; set; }
	}

	public class PrefillIntegrationInputField<T>
	{
		public PrefillIntegrationInputField(T inputValue, IInput element)
		{
			InputValue = inputValue;
			Element = element;
		}

		public T InputValue { get; set; }
		public IInput Element { get; set; }
	}

	public abstract class PrefillIntegrationBase<TOutput>
	{
		public List<PrefillIntegrationOutputField<TOutput>> OutputFields { get; set; } = new List<PrefillIntegrationOutputField<TOutput>>();

		public abstract Task Trigger(PrefillIntegrationContext context);

		// value is object: the operations pass Newtonsoft JValues through dynamic.
		protected void SetOutputValue(TOutput output, object value, PrefillIntegrationContext context)
		{
			foreach (var element in ElementsOf(output))
				context.Values[element.Name] = value?.ToString();
		}

		protected void AddOutputOption(TOutput output, string text, string value, PrefillIntegrationContext context)
		{
			foreach (var element in ElementsOf(output))
			{
				if (!context.Options.ContainsKey(element.Name))
					context.Options[element.Name] = new List<KeyValuePair<string, string>>();
				context.Options[element.Name].Add(new KeyValuePair<string, string>(text, value));
			}
		}

		private IEnumerable<IInput> ElementsOf(TOutput output) =>
			OutputFields.Where(f => Equals(f.OutputValue, output)).Select(f => f.Element);

		// The document's value of an element; null where the document has no such element.
		internal static string ValueOf(IInput element, PrefillIntegrationContext context) =>
			element != null && context.Values.TryGetValue(element.Name, out var value) ? value : null;
	}

	public abstract class SingleInputPrefillIntegrationBase<TOutput> : PrefillIntegrationBase<TOutput>
	{
		public IInput InputField { get; set; }

		protected string GetInputValue(PrefillIntegrationContext context) => ValueOf(InputField, context);
	}

	public abstract class MultipleInputPrefillIntegrationBase<TInput, TOutput> : PrefillIntegrationBase<TOutput>
	{
		public List<PrefillIntegrationInputField<TInput>> InputFields { get; set; } = new List<PrefillIntegrationInputField<TInput>>();

		protected string GetInputValue(TInput input, PrefillIntegrationContext context) =>
			ValueOf(InputFields.FirstOrDefault(f => Equals(f.InputValue, input))?.Element, context);
	}

	public abstract class PropertyGridObjectBase<T>
	{
		// The operation that the designer's property grid edits.
		public T PrefillIntegration { get; set; }
	}
}

namespace eDocument.Integration.Prefill
{
	// The designer's editors are the host's: empty here.
	public class SingleSourceFieldEditor : UITypeEditor { }

	public class OutputFieldEditor<T> : UITypeEditor { }

	public class MultipleSourceFieldEditor<T> : UITypeEditor { }
}
