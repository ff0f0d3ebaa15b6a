/*
 * Fills form fields from two REST lookups keyed on the value of a watched input field. Trigger
 * reads an organisation number, posts it to the course API and copies the result's fields into the
 * form fields. It then posts the resulting subject code to the subject API. End and deletion dates
 * from the replies are compared with the current time. Failures are gathered in erorOutput,
 * haveErrors and lastErrorMessage: the first failure writes a header line and later ones append to
 * it. The nested property grid class lets the form designer choose the trigger field and the
 * output mapping.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using eDocument.Controls;
using eDocument.Integration.Prefill;

namespace EVVOVEL
{
	[Serializable]
	[CustomField("EVVOVEL karakter", typeof(EvvovelKarakterPrefill.EvvovelKarakterPrefillPropertyGridObject))]
	public partial class EvvovelKarakterPrefill : SingleInputPrefillIntegrationBase<EvvovelKarakterPrefill.OutputValues>
	{
		public override async Task Trigger(PrefillIntegrationContext context)
		{
			document = context;
			var orgnrInputField = PopulateInputFieldValue();

			var proftaaketkode = PopulateField("prtk");
			var emnekod = PopulateField("emnkd");
			var ekskommentar = PopulateField("eskr");
			var bestaattype = PopulateField("bstat");
			var fravaerforklaring = PopulateField("fvfl");
			var karakter = PopulateField("krr");
			var vurdprosent = PopulateField("vrdp");
			var prosent = PopulateField("pst");
			var modkode = PopulateField("mdkd");
			var nedgradkode = PopulateField("ndgr");
			var nedgradtekst = PopulateField("ndtk");
			var slettingsdato = PopulateField("sld");
			var sluttDato = PopulateField("sldn");

			// Null field values become empty strings, so the date checks below can treat "no
			// value" and "empty" alike.
			var intSluttDato = "";
			var intSlettingsdato = "";
			if (sluttDato.Value != null)
				intSluttDato = sluttDato.Value;
			if (slettingsdato.Value != null)
				intSlettingsdato = slettingsdato.Value;

            // An empty end date means no limit (DateTime.MaxValue). Any other value is read as a
            // millisecond timestamp, and Double.Parse throws if the text is not numeric.
            var date = string.IsNullOrEmpty(intSluttDato) ? DateTime.MaxValue : UnixTimeStampToDateTime(Double.Parse(intSluttDato));

            Boolean ok = true;

			Output(proftaaketkode, emnekod, ekskommentar, bestaattype, eKSKO.Text);

			// Error state is cleared on each trigger, so messages from an earlier run do not carry
			// over.
			haveErrors = false;
			lastErrorMessage = "";
			erorOutput.Value = "";

			var orgnr = orgnrInputField?.Value?.ToString();

			// With no organisation number, neither API is called and the current field values are
			// only passed on to Output.
			if (string.IsNullOrEmpty(orgnr))
			{
				Output(bestaattype, emnekod, proftaaketkode, ekskommentar, textOutput.Text);
			}
			else
			{
				var httpClientHandlerGet = new HttpClientHandler();
				string rootUri = ConfigurationManager.AppSettings["KursApiUrl"] ?? "https://studieadmin.example/Rest/Kurs";

				var httpClientGet = new HttpClient(httpClientHandlerGet) { BaseAddress = new Uri(rootUri) };
				httpClientGet.DefaultRequestHeaders.Add("ApiKey", "YOUR_API_KEY");

				HttpContent content = new StringContent("");
				// The number is appended to the query without encoding. This query-only relative
				// URI keeps the base address path and adds only the query string. The request is a
				// POST with an empty body.
				var ressursCall = "?orgnr=" + orgnr;
				var responseGet = await httpClientGet.PostAsync(ressursCall, content);

				if (!responseGet.IsSuccessStatusCode)
				{
					// A bestaattype of "-1" is set before output, so the form can show that the
					// lookup failed. The message includes the response's own text.
					bestaattype.Value = "-1";
					Output(bestaattype, emnekod, proftaaketkode, ekskommentar, textOutput.Text);
					erorOutput.Value = "Feil med tilknytning til EVVOVEL rest API" + "\n" + responseGet;
					haveErrors = true;
					lastErrorMessage = "Feil med tilknytning til EVVOVEL rest API" + "\n" + responseGet;
				}
				else
				{
					var textGet = await responseGet.Content.ReadAsStringAsync();
				
					try
					{
						var json = JObject.Parse(textGet);
						// "resultat" may be an array or a single object. With an array, each
						// element overwrites the same fields, so the last element's values remain.
						var list = json["resultat"] as JArray;

						if (list != null)
						{
							foreach (var jToken in list)
							{
								var item = (JObject)jToken;
								proftaaketkode.Value = item["Emnekode"]?.ToString();
								emnekod.Value = item["Emnekatalogkode"]?.ToString();
								ekskommentar.Value = item["Ekskommentar"]?.ToString();
								bestaattype.Value = item["BestaattypeKode"]?.ToString();
								fravaerforklaring.Value = item["FravarforklaringKode"]?.ToString();
								karakter.Value = item["KarakterKode"]?.ToString();
								vurdprosent.Value = item["VurderingsProsent"]?.ToString();
								prosent.Value = item["Prosent"]?.ToString();
								modkode.Value = item["ModuleringsKode"]?.ToString();
								nedgradkode.Value = item["NedgraderingsKode"]?.ToString();
								nedgradtekst.Value = item["NedgraderingsKode_tekst"]?.ToString();
								// These two keys are read without the null check used above. A
								// missing key throws, and the catch below records that as a JSON
								// error.
								intSlettingsdato = item["Slettingsdato"].ToString();
                                intSluttDato = item["Slutt_dato"].ToString();
							}
						}
						else
						{
							// If "resultat" is absent, item is null and the first indexer throws
							// into the catch.
							var item = (JObject) json["resultat"];
							proftaaketkode.Value = item["Emnekode"]?.ToString();
							emnekod.Value = item["Emnekatalogkode"]?.ToString();
							ekskommentar.Value = item["Ekskommentar"]?.ToString();
							bestaattype.Value = item["BestaattypeKode"]?.ToString();
							fravaerforklaring.Value = item["FravarforklaringKode"]?.ToString();
							karakter.Value = item["KarakterKode"]?.ToString();
							vurdprosent.Value = item["VurderingsProsent"]?.ToString();
							prosent.Value = item["Prosent"]?.ToString();
							modkode.Value = item["ModuleringsKode"]?.ToString();
							nedgradkode.Value = item["NedgraderingsKode"]?.ToString();
							nedgradtekst.Value = item["NedgraderingsKode_tekst"]?.ToString();
							intSlettingsdato = item["Slettingsdato"].ToString();
							intSluttDato = item["Slutt_dato"].ToString();
                        }
					}
					catch (Exception j)
					{
						ok = false;
						erorOutput.Value = "Feil med utveksling av json data med api:";
					}


					// An end date that DateTime.TryParse cannot read counts as no limit. If
					// parsing failed earlier, the string still holds the value taken from the
					// field.
					date = DateTime.TryParse(intSluttDato, out var sluttDate) ? sluttDate : DateTime.MaxValue;
					DateTime dt;
					dt = DateTime.Now;
					if (date < dt)
					{
						ok = false;
						// Only the first failure writes the header line and sets haveErrors and
						// lastErrorMessage. For example, an expired end date followed by an
						// expired deletion date gives the header plus two appended "er tidligere
						// enn dagens dato" lines.
						if (erorOutput.Value == "")
						{
							erorOutput.Value = "Feil med utveksling av json data med api:";
							haveErrors = true;
							lastErrorMessage = "Feil med utveksling av json data med api:";

						}
						erorOutput.Value += "\n" + intSluttDato + " er tidligere enn dagens dato";
					}
					date = DateTime.TryParse(intSlettingsdato, out var slettDate) ? slettDate : DateTime.MaxValue;
					if (date < dt)
					{
						ok = false;

						if (erorOutput.Value == "")
						{
							erorOutput.Value = "Feil med utveksling av json data med api:";
							haveErrors = true;
							lastErrorMessage = "Feil med utveksling av json data med api:";
						}
						erorOutput.Value += "\n" + intSlettingsdato + " er tidligere enn dagens dato";
					}
				}

				// The subject lookup runs whatever the first lookup's outcome was. It uses emnekod
				// as the first reply set it, or the field's earlier value if that reply failed or
				// lacked the key.
				var httpClientHandlerGetEmne = new HttpClientHandler();
				string rootUriEmne = ConfigurationManager.AppSettings["EmneApiUrl"] ?? "https://studieadmin.example/Rest/Emner";
				var httpClientGetEmne = new HttpClient(httpClientHandlerGetEmne) { BaseAddress = new Uri(rootUriEmne) };
				httpClientGetEmne.DefaultRequestHeaders.Add("ApiKey", "YOUR_API_KEY");

				HttpContent contentEmne = new StringContent("");
				var ressursCallEmne = "?key=" + emnekod.Value;
				var responseGetEmne = await httpClientGetEmne.PostAsync(ressursCallEmne, contentEmne);

				if(!responseGetEmne.IsSuccessStatusCode)
				{
					// The subject lookup's connection error joins an existing message rather than
					// replacing it.
					if (erorOutput.Value == "")
					{
						erorOutput.Value = "Feil med utveksling av json data med api:";
						haveErrors = true;
						lastErrorMessage = "Feil med tilknytning til EVVOVEL rest API " + "/Rest/Emner";
					}
					erorOutput.Value += "\n feil med tilknytning til api " + "/Rest/Emner";
				}
				else
				{
					var responseTextGetEmne = await responseGetEmne.Content.ReadAsStringAsync();
					try
					{
						var json = JObject.Parse(responseTextGetEmne);
						Console.WriteLine("1" + json);
						var list = json["resultat"] as JArray;

						if (list != null)
						{
							foreach (var jToken in list)
							{
								var item = (JObject)jToken;
								var emnenavn = item["Emnenavn"];
								var emnenavnEn = item["Emnenavn_engelsk"];
								var sos10kode = item["SOS_nav_kode_10"];
								var status = item["Status"];
								var emnekatagkode = item["Emnekatalogkode"];
								// Only the end date is kept from the subject reply. It replaces
								// the course end date and is checked against the current time
								// below.
								intSluttDato = item["Slutt_dato"].ToString();
							}
						}
						else
						{
							var item = (JObject)json["resultat"];
							var emnenavn = item["Emnenavn"];
							var emnenavnEn = item["Emnenavn_engelsk"];
							var sos10kode = item["SOS_nav_kode_10"];
							var status = item["Status"];
							var emnekatagkode = item["Emnekatalogkode"];
							intSluttDato = item["Slutt_dato"].ToString();
						}
					}
					catch (Exception j)
					{
						ok = false;
						if (erorOutput.Value == "")
						{
							erorOutput.Value = "Feil med utveksling av json data med api:";
							haveErrors = true;
							lastErrorMessage = "Feil med utveksling av json data med api:";
						}
						erorOutput.Value += "\n feil med utveksling av json data med api: /Rest/Emner" + emnekod.Value;
					}

					DateTime dt;
					dt = DateTime.Now;
					date = DateTime.TryParse(intSluttDato, out var sluttDate) ? sluttDate : DateTime.MaxValue;
					if (date < dt)
					{
						ok = false;
						if (erorOutput.Value == "")
						{
							erorOutput.Value = "Feil med utveksling av json data med api:";
							haveErrors = true;
							lastErrorMessage = "Feil med utveksling av json data med api:";
						}
						erorOutput.Value += "\n" + intSluttDato + " er tidligere enn dagens dato for emnet " + emnekod.Value;
					}
				}
				// Output runs once more after both lookups, with fields filled from the replies,
				// whether or not errors were recorded.
				Output(bestaattype, emnekod, proftaaketkode, ekskommentar, textOutput.Text);
			}
		}

		/// <summary>
		/// The value is taken as milliseconds after the UTC epoch and converted to local time. For
		/// example, 86,400,000 gives the point one day past the epoch, shifted to the local zone.
		/// </summary>
		public DateTime UnixTimeStampToDateTime(double unixTimeStamp)
		{
			// Unix timestamp is milliseconds past epoch
			DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
			dtDateTime = dtDateTime.AddMilliseconds(unixTimeStamp).ToLocalTime();
			return dtDateTime;
		}

		/// <summary>
		/// The designer edits the integration through this object. Both properties read and write
		/// straight through to the integration, so edits take effect on it directly.
		/// </summary>
		public sealed class EvvovelKarakterPrefillPropertyGridObject : PropertyGridObjectBase<EvvovelKarakterPrefill>
		{
			[System.ComponentModel.Category("Preutfylling")]
			[System.ComponentModel.Description("Feltet som utløser preutfylling av data (i.e. oppslagsfeltet).")]
			[System.ComponentModel.Editor(typeof(SingleSourceFieldEditor), typeof(System.Drawing.Design.UITypeEditor))]
			public object FieldToListenTo
			{
				get { return PrefillIntegration.InputField; }
				// A value that is not an IInput is stored as null.
				set { PrefillIntegration.InputField = value as IInput; }
			}

			[System.ComponentModel.Category("Preutfylling")]
			[System.ComponentModel.Description("Angir hvilke felter som skal preutfylles og med hvilke data")]
			[System.ComponentModel.Editor(typeof(OutputFieldEditor<OutputValues>), typeof(System.Drawing.Design.UITypeEditor))]
			public List<PrefillIntegrationOutputField<OutputValues>> OutputFields
			{
				// The list itself is shared with the integration, not copied, so changes to it
				// show up there too.
				get { return PrefillIntegration.OutputFields; }
				set { PrefillIntegration.OutputFields = value; }
			}
		}
	}
}
