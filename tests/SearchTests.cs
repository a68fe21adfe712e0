/*
 * Checks that search lists only the notes whose text contains the query, each labelled by its
 * first line, and that choosing a row makes that note blink.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tfusen.Tests
{
    public class SearchTests : FusenTestBase
    {
        [Fact]
        public void SearchListsTheMatchingNoteAloneAndChoosingItBlinksIt()
        {
            var context = Start();
            var groceries = NewFusen(context, "groceries\nmilk, eggs");
            var meeting = NewFusen(context, "meeting\nroom 4 at ten");
            MenuItem(meeting, "付箋を検索...").PerformClick();
            var search = Application.OpenForms.OfType<SearchForm>().Single();
            var query = search.Controls.OfType<TextBox>().Single();
            var results = search.Controls.OfType<ListBox>().Single();

            query.Text = "zebra";
            Assert.Empty(results.Items);
            query.Text = "eggs";
            // eggs is on the second line, yet the row shows the first line.
            Assert.Equal(new[] { "groceries" }, results.Items.Cast<string>());

            results.SelectedIndex = 0;
            // Pumps messages for 300 ms so the highlight can show; the chosen note is then gold
            // and the other is not.
            Pump(300);
            Assert.Equal(Color.Gold.ToArgb(), groceries.BackColor.ToArgb());
            Assert.NotEqual(Color.Gold.ToArgb(), meeting.BackColor.ToArgb());
        }
    }
}
