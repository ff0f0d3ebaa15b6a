using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static Example.Program;

namespace Tests
{
	// The API stand-in, started in this process at the address of this project's App.config.
	public sealed class ApiFixture : IDisposable
	{
		private readonly HttpListener listener = Api.Program.Start(new Uri(ConfigurationManager.AppSettings["StudieApiUrl"]).GetLeftPart(UriPartial.Authority) + "/");

		public void Dispose() => listener.Close();
	}

	/// <summary>
	/// IClassFixture makes xUnit create one ApiFixture and share it across this class's tests, so
	/// the listener is started once rather than per test.
	/// </summary>
	public class OperationTests : IClassFixture<ApiFixture>
	{
		[Fact]
		public async Task Studieretning_lists_the_programmes_and_puts_leave_at_the_quota_as_SPU()
		{
			var document = await Run("EVVOVEL Studieretning", "person=1001");
			Assert.Equal(new[] { "BIO-MA", "KJEM-BA" }, document.Options["Studieretning"].Select(o => o.Value));
			// Leave of 2 equal to a quota of 2 gives SPU; the next test, with leave 1 under a
			// quota of 4, gives SPI.
			Assert.Equal(new[] { "2", "2", "SPU" }, new[] { "Permisjon", "Permisjonskvote", "InnenforUtenforKvote" }.Select(n => document.Values[n]));
		}

		[Fact]
		public async Task Studieretning_puts_leave_under_the_quota_as_SPI()
		{
			var document = await Run("EVVOVEL Studieretning", "person=1002");
			Assert.Equal(new[] { "1", "4", "SPI" }, new[] { "Permisjon", "Permisjonskvote", "InnenforUtenforKvote" }.Select(n => document.Values[n]));
		}

		[Fact]
		public async Task Person_fills_the_five_values_and_the_subjects_Norwegian_names()
		{
			var document = await Run("EVVOVEL Personopplysninger", "studentnr=1002");
			Assert.Equal(new[] { "500102", "05070113579", "Ola", "Hansen", "ola.hansen@student.example" },
				new[] { "Studentnr", "Fødselsnr", "Fornavn", "Etternavn", "Epost" }.Select(n => document.Values[n]));
			Assert.Equal(new[] { "Mekanikk", "Matematikk 1" }, document.Options["Emne"].Select(o => o.Key));
		}

		[Fact]
		public async Task Person_fails_for_an_unknown_person()
		{
			await Assert.ThrowsAsync<HttpRequestException>(() => Run("EVVOVEL Personopplysninger", "studentnr=4040"));
		}

		[Fact]
		public async Task Semester_fills_year_and_semester_of_the_matching_programme_only()
		{
			// Only the programme named in Studieretning counts, so year and semester must be those
			// of KJEM-BA.
			var document = await Run("EVVOVEL Semester", "Personløpenummer=1001", "Studieretning=KJEM-BA");
			Assert.Equal("2021", document.Values["År"]);
			Assert.Equal("HØST", document.Values["Semester"]);
		}

		/// <summary>
		/// A whitespace-only value such as "person= " counts as empty, the same as one with nothing
		/// after the "=". Each row passes its elements through the params array.
		/// </summary>
		[Theory]
		[InlineData("EVVOVEL Studieretning", "person= ")]
		[InlineData("EVVOVEL Personopplysninger", "studentnr=")]
		[InlineData("EVVOVEL Semester", "Personløpenummer=1001", "Studieretning=")]
		[InlineData("EVVOVEL Semester", "Personløpenummer= ", "Studieretning=BIO-MA")]
		public async Task An_empty_input_leaves_the_document_as_it_was(string operation, params string[] elements)
		{
			var document = await Run(operation, elements);
			Assert.Empty(document.Options);
			// Run adds the given elements to Values first, and only then the empty ones for enum
			// members not given, so skipping elements.Length entries checks just the elements Run
			// created.
			Assert.All(document.Values.Skip(elements.Length), element => Assert.Equal("", element.Value));
		}

		// sldn is a Unix time in milliseconds (2031).
		private static Task<eDocument.Controls.PrefillIntegrationContext> Karakter(string orgnr, string sldn = "1924992000000") =>
			Run("EVVOVEL karakter", "orgnr=" + orgnr, "sldn=" + sldn, "bstat=B", "erorOutput=");

		[Fact]
		public async Task Karakter_fills_the_course_and_leaves_a_running_course_and_subject_without_errors()
		{
			var document = await Karakter("910001");
			Assert.Equal("", document.Values["erorOutput"]);
			Assert.Equal(new[] { "BIO101-1", "BIO101", "B", "B", "100" }, new[] { "prtk", "emnkd", "bstat", "krr", "vrdp" }.Select(n => document.Values[n]));
		}

		[Theory]
		[InlineData("910002", "\n2024-06-30 er tidligere enn dagens dato")]
		[InlineData("910004", "\n2019-12-31 er tidligere enn dagens dato for emnet GEO200")]
		public async Task Karakter_reports_an_ended_course_or_subject(string orgnr, string line)
		{
			var document = await Karakter(orgnr);
			// Each expected message is the fixed prefix followed by the problem's line, which
			// begins with a newline.
			Assert.Equal("Feil med utveksling av json data med api:" + line, document.Values["erorOutput"]);
		}

		// An empty end date in the form; a course without dates: no date to compare.
		[Theory]
		[InlineData("910001", "", "")]
		[InlineData("910006", "1924992000000", "Feil med utveksling av json data med api:")]
		public async Task Karakter_compares_only_the_dates_it_has(string orgnr, string sldn, string errors)
		{
			var document = await Karakter(orgnr, sldn);
			Assert.Equal(errors, document.Values["erorOutput"]);
		}

		[Fact]
		public async Task Karakter_clears_the_errors_of_the_previous_lookup()
		{
			var document = await Karakter("910002");
			document.Values["orgnr"] = "910001";
			// A fresh operation with only InputField set runs on the same document after orgnr is
			// changed to a course with no errors. erorOutput must then be empty rather than keep
			// the first run's message.
			await new EVVOVEL.EvvovelKarakterPrefill { InputField = new eDocument.Controls.Input("orgnr") }.Trigger(document);
			Assert.Equal("", document.Values["erorOutput"]);
		}

		[Fact]
		public async Task Karakter_sets_bstat_to_minus_one_for_an_unknown_orgnr()
		{
			var document = await Karakter("999999");
			Assert.Equal("-1", document.Values["bstat"]);
			Assert.StartsWith("Feil med tilknytning til EVVOVEL rest API", document.Values["erorOutput"]);
		}

		[Fact]
		public async Task Karakter_reports_an_unknown_subject()
		{
			var document = await Karakter("910005");
			// The message names the endpoint whose lookup failed.
			Assert.Equal("Feil med utveksling av json data med api:\n feil med tilknytning til api /Rest/Emner", document.Values["erorOutput"]);
		}

		[Fact]
		public async Task Karakter_with_an_empty_orgnr_changes_nothing()
		{
			// An empty orgnr means no lookup, so bstat keeps the "B" given and no error is
			// written.
			var document = await Karakter("");
			Assert.Equal(new[] { "", "B", "" }, new[] { "orgnr", "bstat", "erorOutput" }.Select(n => document.Values[n]));
		}
	}
}
