using System;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;

namespace GARLAVIK
{
    public partial class GlOkno : Form {
        static string povNiz = string.IsNullOrEmpty(ConfigurationManager.AppSettings["povNiz"])
            ? "Data Source=E:\\Baze\\filmi.sqlite; Version=3;" : ConfigurationManager.AppSettings["povNiz"];
        private DataSet ds;

        public GlOkno() {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e) {
            ds = new DataSet();
            using (SQLiteConnection con = new SQLiteConnection(povNiz))
            using (SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT leto, naslov, reziser FROM Filmi", con)) {
                // Fill opens the closed connection and closes it again afterwards, so no explicit Open
                // is needed.
                da.Fill(ds);
            }
            // Tables[0] is the table Fill created; the grid shows its three columns.
            prikazPodatkov.DataSource = ds.Tables[0];
            // Columns are sized to all cells once the binding has made every row's cells; Mono's
            // grid fails when it sizes them while the binding is still adding columns.
            prikazPodatkov.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
        }

        private void prikazPodatkov_CellContentClick(object sender, DataGridViewCellEventArgs e) {
        }
    }
}
