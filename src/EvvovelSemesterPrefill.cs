/*
 * Looks up a person's study rights over HTTP and fills two form fields with the year and term of
 * the study right whose programme code matches a second input. The property grid class exposes the
 * integration's input and output field mappings for editing. Trigger reads those inputs, calls the
 * API and writes the outputs through the same context.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using eDocument.Controls;
using System.ComponentModel;
using System.Drawing.Design;
using eDocument.Integration.Prefill;

namespace EVVOVEL
{
    [Serializable]
    [CustomFieldAttribute("EVVOVEL Semester", typeof(EvvovelSemesterPrefill.EvvovelSemesterPrefillPropertyGridObject))]
	public class EvvovelSemesterPrefill : MultipleInputPrefillIntegrationBase<EvvovelSemesterPrefill.InputValues, EvvovelSemesterPrefill.OutputValues>
	{
		public enum InputValues
		{
            Personløpenummer,
            Studieretning
        }

		public enum OutputValues
		{
            År,
            Semester
		}

        /// <summary>
        /// Both properties read and write the wrapped integration's own lists, so edits in the grid
        /// change its mappings directly.
        /// </summary>
        public sealed class EvvovelSemesterPrefillPropertyGridObject : PropertyGridObjectBase<EvvovelSemesterPrefill>
        {
            [Category("Preutfylling")]
            [Description("Feltet som utløser preutfylling av data (i.e. oppslagsfeltet).")]
            [Editor(typeof(MultipleSourceFieldEditor<InputValues>), typeof(UITypeEditor))]
            public List<PrefillIntegrationInputField<InputValues>> InputFields
            {
                get { return PrefillIntegration.InputFields; }
                set { PrefillIntegration.InputFields = value; }
            }

            [Category("Preutfylling")]
            [Description("Angir hvilke felter som skal preutfylles og med hvilke data")]
            [Editor(typeof(OutputFieldEditor<OutputValues>), typeof(UITypeEditor))]
            public List<PrefillIntegrationOutputField<OutputValues>> OutputFields
            {
                get { return PrefillIntegration.OutputFields; }
                set { PrefillIntegration.OutputFields = value; }
            }
        }

        public override async Task Trigger(PrefillIntegrationContext context)
        {
            string personlopenummer = GetInputValue(InputValues.Personløpenummer, context);
            string studieretning = GetInputValue(InputValues.Studieretning, context);

            // A blank value on either input ends the trigger without a request and without
            // touching the outputs.
            if (string.IsNullOrWhiteSpace(personlopenummer)) return;
            if (string.IsNullOrWhiteSpace(studieretning)) return;

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Gravitee-Api-Key", "<API_KEY>");
                // The base URL comes from the FsApiUrl app setting, with a built-in default when
                // that key is absent; the person number is URL-escaped before it goes into the
                // query string.
                HttpResponseMessage response = await client.GetAsync((ConfigurationManager.AppSettings["FsApiUrl"] ?? "https://gateway.example/fs-bottsa-api") + "/studieretter?person.personlopenummer=" + Uri.EscapeDataString(personlopenummer) + "&fields=*");
                // A non-success status throws here, so no output is set for that trigger.
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();

                dynamic apiValues = JsonConvert.DeserializeObject(responseBody);

                // Only pick studierettigheter for correct study field
                foreach (var item in apiValues.items)
                {
                    // The comparison is exact and case-sensitive, and only the first matching item
                    // is used; with no match both outputs are left unchanged.
                    if (item.studieprogram.kode.ToString() == studieretning)
                    {
                        SetOutputValue(OutputValues.År, item.termin.ar.ToString(), context);
                        SetOutputValue(OutputValues.Semester, item.termin.termin, context);
                        break;
                    }
                }
            }
        }

    }
}
