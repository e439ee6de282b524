using System.Linq;
using System.Windows;
using Eve.Crypt;
using NHibernate.Linq;
using Quanedex.Common;
using Quanedex.Entities;

namespace QUANEDEX.Olump.ConfigPage
{
    /// <summary>
    /// Lists the certificates of the receiving offices that are kept in the database
    /// (EVEANNAHMEAGV), sorted by Betriebsnummer.
    /// </summary>
    public partial class ReceivingOfficeCertificates : Window
    {
        public ReceivingOfficeCertificates()
        {
            InitializeComponent();
            Title = Properties.Resources.AppTitle + " - Zertifikate der Annahmestellen";
            using (var session = DbUtil.DatabaseHelper.SessionFactory.OpenSession())
            {
                DataContext = session.Query<EveAnnahmeAgv>().ToList()
                    .Select(x => x.GetCertInfo())
                    .OrderBy(x => x.OuBetrNummer)
                    .ToList();
            }
        }
    }
}
