using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.ComponentModel;
using System.Configuration;
using System.Threading.Tasks;
using eDocument.Controls;
using eDocument.Integration.Prefill;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVVOVEL
{
    #region prefill
    // to be able to copy paste preudfylling operations to different eDocument servers, we need to refer to the CustomFiledAttribute by name, instead of using a generated id
    [CustomFieldAttribute("EVVOVEL Studieretning", typeof(EvvovelStudieretningPrefillPropertyGridObject))]
    [Serializable]
    public class EvvovelStudieretningPrefill : SingleInputPrefillIntegrationBase<EvvovelStudieretningPrefill.OutputValues>
    {


        public override async Task Trigger(PrefillIntegrationContext context)
        {
            //Triggers on every change in the selected display field.
            //context determines the document/element that the operation will update.
            //The context object is the same for all triggers and events in the same session.
            //https://developer.edocument.no/Latest/CustomOperation/PrefillIntegration.html
            //http://developer.edocument.no/Latest/Api/editor/text/PrefillIntegrationContext.html

            var personlopenummer = GetInputValue(context);
            // An empty or whitespace number adds no options and sets nothing.
            if (string.IsNullOrWhiteSpace(personlopenummer))
                return;

            // henter studieretninger - en person kan være knyttet til flere studieretninger samtidig
            using (var client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Gravitee-Api-Key", "<API_KEY>");
     
                var response = await client.GetAsync($"{ConfigurationManager.AppSettings["StudieApiUrl"] ?? "https://api-gateway.example/studie-api"}/studieretter?person.personlopenummer={Uri.EscapeDataString(personlopenummer)}&fields=*");
                response.EnsureSuccessStatusCode();
                var responseBody = await response.Content.ReadAsStringAsync();
                dynamic apiValues = JsonConvert.DeserializeObject(responseBody);
                foreach (var item in apiValues.items)
                {
                    // Every study right becomes an option, with its programme code passed both
                    // times.
                    AddOutputOption(OutputValues.Studieretning, item.studieprogram.kode.ToString(), item.studieprogram.kode.ToString(), context);
                }

                // henter personer med permisjoner
                response = await client.GetAsync(ConfigurationManager.AppSettings["PermisjonerUrl"] ?? "https://portal.example/api/permisjoner.json");
                // The permission list is fetched only after the options are added, so a failure
                // here throws with the options already in place. The reused client still sends the
                // gateway key.
                response.EnsureSuccessStatusCode();
                responseBody = await response.Content.ReadAsStringAsync();
                // The body must be a JSON array; anything else makes this null, and the loop
                // throws.
                var personPermisjoner = JsonConvert.DeserializeObject(responseBody) as JArray;
                foreach (dynamic person in personPermisjoner)
                {
                    // Compared as exact text against the input. The first match wins, and no match
                    // sets nothing.
                    if (person.Personlopenummer.ToString() == personlopenummer)
                    {
                        var permisjon = Convert.ToInt32(person.Permisjon);
                        var permisjonskvote = Convert.ToInt32(person.Permisjonskvote);
                        // Leave at or above the quota gives "SPU", below it "SPI". For example, 2
                        // of 2 gives "SPU" and 1 of 2 gives "SPI".
                        string kode = permisjon >= permisjonskvote ? "SPU" : "SPI";

                        SetOutputValue(OutputValues.Permisjon, permisjon.ToString(), context);
                        SetOutputValue(OutputValues.Permisjonskvote, permisjonskvote.ToString(), context);
                        SetOutputValue(OutputValues.InnenforUtenforKvote, kode, context);

                        break;
                    }
                }
            }

        }

        // Enumerate potential output fields here
        public enum OutputValues
        {
            // Note that the first value also is the default value
          Studieretning,
            Permisjon,
            Permisjonskvote,
             InnenforUtenforKvote,
             År,
            Semester

        }



        /// <summary>
        /// The setters write through to PrefillIntegration; a value that is not an IInput clears
        /// the input field.
        /// </summary>
        public sealed class EvvovelStudieretningPrefillPropertyGridObject : PropertyGridObjectBase<EvvovelStudieretningPrefill>
        {
            [Category("Preutfylling")]
            [Description("Feltet som utløser preutfylling av data (i.e. oppslagsfeltet).")]
            [Editor(typeof(SingleSourceFieldEditor), typeof(UITypeEditor))]
            public object FieldToListenTo
            {
                get { return PrefillIntegration.InputField; }
                set { PrefillIntegration.InputField = value as IInput; }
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


       
        #endregion

    }
}
