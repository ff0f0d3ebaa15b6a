// The host's part, as eDocument does it: finds an operation by the name in its CustomField attribute, configures it through
// its property-grid object as the designer does, runs Trigger on a document built from the elements given, prints the document.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using eDocument.Controls;

namespace Example
{
	public static class Program
	{
		// Usage: Example.exe "<operation name>" element=value ...
		public static void Main(string[] args)
		{
			// The first argument is the operation name and is required; the rest are element=value
			// pairs.
			var context = Run(args[0], args.Skip(1).ToArray()).GetAwaiter().GetResult();
			foreach (var element in context.Values)
			{
				Console.WriteLine(element.Key + " = " + element.Value);
				if (context.Options.TryGetValue(element.Key, out var options))
					foreach (var option in options)
						Console.WriteLine("    option: " + option.Key + " = " + option.Value);
			}
		}

		public static async Task<PrefillIntegrationContext> Run(string operation, params string[] elements)
		{
			// Single throws unless exactly one type in the assembly carries this CustomField name;
			// types without the attribute give null and never match.
			var type = typeof(EVVOVEL.EvvovelPersonPrefill).Assembly.GetTypes().Single(t => t.GetCustomAttribute<CustomFieldAttribute>()?.Name == operation);
			dynamic prefill = Activator.CreateInstance(type);
			var grid = Activator.CreateInstance(type.GetCustomAttribute<CustomFieldAttribute>().PropertyGridObjectType);
			// Set this first, since the grid's other setters write through to PrefillIntegration.
			grid.GetType().GetProperty("PrefillIntegration").SetValue(grid, prefill);

			var context = new PrefillIntegrationContext();
			foreach (var element in elements)
			{
				// Splits at the first '=' only, so "a=b=c" gives element a the value "b=c"; a pair
				// without '=' gets an empty value.
				var nameValue = element.Split(new[] { '=' }, 2);
				context.Values[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : "";
			}
			// Single-input grids listen to the first key in Values; multiple-input grids have no
			// such property, hence the null checks.
			grid.GetType().GetProperty("FieldToListenTo")?.SetValue(grid, new Input(context.Values.Keys.FirstOrDefault() ?? ""));
			var inputFields = grid.GetType().GetProperty("InputFields");
			inputFields?.SetValue(grid, Fields(inputFields.PropertyType, context));
			var outputFields = grid.GetType().GetProperty("OutputFields");
			outputFields.SetValue(grid, Fields(outputFields.PropertyType, context));

			await prefill.Trigger(context);
			return context;
		}

		// One field per member of the enum, each on the element named as the member (an empty one where none is given).
		private static IList Fields(Type listType, PrefillIntegrationContext context)
		{
			var list = (IList)Activator.CreateInstance(listType);
			var fieldType = listType.GetGenericArguments()[0];
			foreach (var member in Enum.GetValues(fieldType.GetGenericArguments()[0]))
			{
				if (!context.Values.ContainsKey(member.ToString()))
					context.Values[member.ToString()] = "";
				list.Add(Activator.CreateInstance(fieldType, member, new Input(member.ToString())));
			}
			return list;
		}
	}
}
