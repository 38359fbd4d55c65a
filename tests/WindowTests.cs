using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The connect dialog and the window, under Xvfb, against the stand-in server.
[Collection("stub")]
public class WindowTests {
    readonly Stub stub;
    public WindowTests(Stub s) { stub = s; }

    [Fact]
    public void ConnectDialogAsksForAnAddressThenConnects() {
        // Created with an empty address, so the first OK must be refused with a prompt.
        using (var d = new ConnectDialog(new Link(), "")) {
            d.Show();
            var ok = d.Controls.OfType<Button>().First(b => b.Text == "OK");
            ok.PerformClick();
            Assert.Contains(d.Controls.OfType<Label>(), l => l.Text == "Enter a server address or an account name.");
            d.Controls.OfType<TextBox>().First().Text = stub.Url.Substring("http://".Length);
            ok.PerformClick();
            Assert.Equal(DialogResult.OK, d.DialogResult);
            Assert.Equal(stub.Url, d.ChosenUrl);
        }
    }

    [Fact]
    public void ClientWindowLogsInListsAndPlays() {
        string setup = Path.Combine(Stub.Temp(), "FlexSetup.txt"), cache = Stub.Temp();
        File.WriteAllLines(setup, new[] { "user=ann", "password=pw1" });
        var link = new Link();
        // AuthUrl is the server that requires ann/pw1, so the list depends on the login from the
        // setup file.
        Assert.True(link.Connect(stub.AuthUrl));
        using (var w = new ClientWindow(link, cache, setup)) {
            w.Show();
            // harbor, the newest movie, is preselected.
            Assert.Equal("harbor", w.Controls.OfType<ListBox>().First().SelectedItem);
            // PerformClick runs the download synchronously, so the files exist when it returns.
            w.Controls.OfType<Button>().First(b => b.Text == "Play").PerformClick();
            Assert.Equal(3, Directory.GetFiles(Path.Combine(cache, "harbor-720p")).Length);
            Assert.Contains(w.Controls.OfType<Label>(), l => l.Text.StartsWith("rung 720p: 3 segments, 66 bytes"));
        }

        File.WriteAllLines(setup, new[] { "user=ann", "password=wrong" });
        link = new Link();
        link.Connect(stub.AuthUrl);
        using (var w = new ClientWindow(link, cache, setup)) {
            // A refused login leaves the list empty and the status starting with "Login failed for
            // ann".
            Assert.Empty(w.Controls.OfType<ListBox>().First().Items);
            Assert.Contains(w.Controls.OfType<Label>(), l => l.Text.StartsWith("Login failed for ann"));
        }
    }
}
