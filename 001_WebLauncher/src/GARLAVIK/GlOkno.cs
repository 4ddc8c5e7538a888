using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;

namespace GARLAVIK
{
    public partial class GlOkno : Form {
        static string povNiz = "Data Source=E:\\Baze\\filmi.sqlite; Version=3;";
        private DataSet ds;

        public GlOkno() {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e) {
            SQLiteConnection con = new SQLiteConnection(povNiz);
            ds = new DataSet();
            SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT leto, naslov, reziser FROM Filmi", con);
            // Fill opens the closed connection and closes it again afterwards, so no explicit Open
            // is needed.
            da.Fill(ds);
            // Tables[0] is the table Fill created; the grid shows its three columns.
            prikazPodatkov.DataSource = ds.Tables[0];
        }

        private void prikazPodatkov_CellContentClick(object sender, DataGridViewCellEventArgs e) {
        }
    }
}
