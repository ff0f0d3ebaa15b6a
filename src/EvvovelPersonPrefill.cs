/*
 * Fills form fields from a student API when a lookup field receives a student number. The trigger
 * reads that number and fetches the person record to set five single-value outputs. It then
 * fetches the student's assessments and, for each one, the linked course, adding the course's
 * Norwegian Bokmål name as a choice. The nested property-grid object reads and writes the input
 * field and output mappings on the same integration instance, so the trigger uses whatever those
 * editors stored. Requests run one after another, and a failed status throws out of the trigger,
 * leaving fields already set in place.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing.Design;
using System.Net.Http;
using System.Threading.Tasks;

namespace EVVOVEL
{
    [Serializable]
    [eDocument.Controls.CustomFieldAttribute("EVVOVEL Personopplysninger", typeof(EvvovelPersonPrefill.EvvovelPersonPrefillPropertyGridObject))]
    public class EvvovelPersonPrefill : eDocument.Controls.SingleInputPrefillIntegrationBase<EvvovelPersonPrefill.OutputValues>
    {
        #region Nested type: EvvovelPersonPrefillPropertyGridObject

        public sealed class EvvovelPersonPrefillPropertyGridObject : eDocument.Controls.PropertyGridObjectBase<EvvovelPersonPrefill>
        {
            #region Properties

            [Description("Feltet som utløser preutfylling av data (i.e. oppslagsfeltet).")]
            [Editor(typeof(eDocument.Integration.Prefill.SingleSourceFieldEditor), typeof(UITypeEditor))]
            [Category("Preutfylling")]
            public object FieldToListenTo
            {
                get { return PrefillIntegration.InputField; }
                // The cast yields null for any value that is not an IInput, so choosing an
                // unsuitable field clears the input field instead of throwing.
                set { PrefillIntegration.InputField = value as eDocument.Controls.IInput; }
            }

            [Description("Angir hvilke felter som skal preutfylles og med hvilke data")]
            [Editor(typeof(eDocument.Integration.Prefill.OutputFieldEditor<OutputValues>), typeof(UITypeEditor))]
            [Category("Preutfylling")]
            public List<eDocument.Controls.PrefillIntegrationOutputField<OutputValues>> OutputFields
            {
                get { return this.PrefillIntegration.OutputFields; }
                set { this.PrefillIntegration.OutputFields = value; }
            }

            #endregion
        }

        #endregion

        #region Methods

        #endregion

        #region Public types

        /// <summary>
        /// These are the keys that field mappings refer to; the first five each get one value
        /// through SetOutputValue, while Emne receives a list of options, one per assessment.
        /// </summary>
        public enum OutputValues
        {
            Studentnr,
            Fødselsnr,
            Fornavn,
            Etternavn,
            Epost,
            Emne
        }

        #endregion

        public override async Task Trigger(eDocument.Controls.PrefillIntegrationContext context)
        {
            string studentnr = GetInputValue(context);
            // Dots are excluded because Uri.EscapeDataString leaves them unescaped, and a "." or
            // ".." path segment would be resolved as the current or parent path, sending the
            // request to a different resource.
            if (!string.IsNullOrWhiteSpace(studentnr) && studentnr != "." && studentnr != "..")
            {
                // A missing app setting falls back to the built-in base address.
                string ApiUrl = ConfigurationManager.AppSettings["StudentApiUrl"] ?? "https://studentgateway.example/student-api/";
                string studentnrEscaped = Uri.EscapeDataString(studentnr);

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("X-Gravitee-Api-Key", "YOUR_API_KEY");

                    HttpResponseMessage response = await httpClient.GetAsync(ApiUrl + "/personer/" + studentnrEscaped);
                    response.EnsureSuccessStatusCode();
                    string readstring = await response.Content.ReadAsStringAsync();
                    dynamic data = JsonConvert.DeserializeObject(readstring);

                    SetOutputValue(OutputValues.Studentnr, data.student.studentnummer, context);
                    // The two dynamic JSON values are added together, producing the date part
                    // followed by the person number as one value.
                    SetOutputValue(OutputValues.Fødselsnr, data.fodselsdato0 + data.personnummer0, context);
                    SetOutputValue(OutputValues.Fornavn, data.fornavn, context);
                    SetOutputValue(OutputValues.Etternavn, data.etternavn, context);
                    SetOutputValue(OutputValues.Epost, data.epost.adresse, context);

                    using (var httpClientStudentvurderinger = new HttpClient())
                    {
                        httpClientStudentvurderinger.DefaultRequestHeaders.Add("X-Gravitee-Api-Key", "YOUR_API_KEY");

                        var responseStudentvurderinger = await httpClientStudentvurderinger.GetAsync(ApiUrl + "/studentvurderinger?person.personlopenummer=" + studentnrEscaped + "&fields=*&limit=0");
                        responseStudentvurderinger.EnsureSuccessStatusCode();
                        string readstringStudentvurderinger = await responseStudentvurderinger.Content.ReadAsStringAsync();
                        dynamic dataFromResponse = JsonConvert.DeserializeObject(readstringStudentvurderinger);

                        // Each assessment triggers its own course request, awaited in turn, so the
                        // number of calls grows with the number of assessments.
                        foreach (var item in dataFromResponse.items)
                        {
                            var url = item.vurderingsenhet.vurderingskombinasjon.emne.href.ToString();
                            using (var httpClientEmne = new HttpClient())
                            {
                                httpClientEmne.DefaultRequestHeaders.Add("X-Gravitee-Api-Key", "YOUR_API_KEY");

                                var responseEmne = await httpClientEmne.GetAsync(url);
                                responseEmne.EnsureSuccessStatusCode();
                                string readstringEmne = await responseEmne.Content.ReadAsStringAsync();
                                dynamic emne = JsonConvert.DeserializeObject(readstringEmne);
                                string emnenavn = string.Empty;
                                // If several names are tagged "nb", the last one wins; if none is,
                                // the option text stays empty.
                                foreach (var nameItem in emne.navn)
                                {
                                    if (nameItem.lang == "nb")
                                    {
                                        emnenavn = nameItem.value.ToString();
                                    }
                                }
                                // The course name is the text shown, while the whole assessment
                                // JSON is kept as the option value.
                                AddOutputOption(OutputValues.Emne, emnenavn, item.ToString(), context);
                            }
                        }
                    }
                }
            }
        }
    }
}
