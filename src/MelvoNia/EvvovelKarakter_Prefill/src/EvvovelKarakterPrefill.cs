using System.Net.Http;
using Microsoft.Win32.SafeHandles;
using eDocument.Core;
using eDocument.Core.QueryParameters;
using eDocument.Controls;
using eDocument.Forms;
using eDocument.Integration;
using eDocument.Integration.Data;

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
    }
}
