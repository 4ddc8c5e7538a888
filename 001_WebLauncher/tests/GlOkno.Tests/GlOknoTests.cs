/*
 * Checks that the GlOkno form lists the rows of a filmi.sqlite database. The database is placed in
 * a fresh temporary folder that is set as the AppDomain's DataDirectory, and the grid's column
 * names must match the table's.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GARLAVIK;
using Xunit;

public class GlOknoTests
{
    [Fact]
    public void ShowsTheFilmsOfTheConfiguredDatabase()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The value keeps its trailing separator, and the form is expected to find filmi.sqlite
        // under this folder.
        AppDomain.CurrentDomain.SetData("DataDirectory", folder + Path.DirectorySeparatorChar);
        string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filmi.sql"));
        using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, "filmi.sqlite") + "; Version=3;"))
        {
            connection.Open();
            // filmi.sql, read from beside the test binary, creates the Filmi table; the inserted
            // values follow the column order leto, naslov, reziser that is asserted below.
            new SQLiteCommand(schema + "INSERT INTO Filmi VALUES (1972, 'Solaris', 'Tarkovski'), (1999, 'Matrix', 'Wachowski');", connection).ExecuteNonQuery();
        }
        using (var form = new GlOkno())
        {
            form.Show();
            Application.DoEvents();
            var grid = form.Controls.OfType<DataGridView>().Single();
            Assert.Equal(new[] { "leto", "naslov", "reziser" }, grid.Columns.Cast<DataGridViewColumn>().Select(column => column.Name));
            // The grid's trailing new-row placeholder is skipped, so only the two inserted films
            // are compared, each joined with spaces.
            var rows = grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
                .Select(row => row.Cells[0].Value + " " + row.Cells[1].Value + " " + row.Cells[2].Value);
            Assert.Equal(new[] { "1972 Solaris Tarkovski", "1999 Matrix Wachowski" }, rows);
        }
    }
}
