using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

class ClientWindow : Form {
    readonly ListBox movies = new();
    readonly NumericUpDown budget = new();
    readonly Label status = new();
    readonly Button play = new();
    Link link;
    Player player;

    // The connect dialog first; Cancel there ends the program with 1.
    public static int Run(string url, string cache, string setup) {
        var link = new Link();
        using (var dialog = new ConnectDialog(link, url)) {
            if (dialog.ShowDialog() != DialogResult.OK) return 1;
            // Stored only once the dialog returned OK; a cancelled dialog leaves it as it was.
            Link.remembered = dialog.ChosenUrl;
        }
        Application.Run(new ClientWindow(link, cache, setup));
        return 0;
    }

    public ClientWindow(Link lk, string cache, string setup) {
        link = lk;
        player = new Player(lk, cache);
        Text = link.Url;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 404);
        BackColor = ConnectDialog.BG;
        ForeColor = ConnectDialog.INK;
        Font = new Font("Segoe UI", 9.5f);

        movies.Location = new Point(22, 18); movies.Size = new Size(516, 280);
        movies.BackColor = ConnectDialog.PANEL; movies.ForeColor = ConnectDialog.INK; movies.BorderStyle = BorderStyle.FixedSingle;

        var lbl = new Label { Text = "Bandwidth budget (kbps, 0 = none)", ForeColor = ConnectDialog.DIM, AutoSize = true, Location = new Point(22, 318) };
        budget.Location = new Point(264, 314); budget.Size = new Size(120, 24); budget.Maximum = 1000000;
        budget.BackColor = ConnectDialog.PANEL; budget.ForeColor = ConnectDialog.INK;

        play.Text = "Play"; play.Size = new Size(96, 32); play.Location = new Point(442, 310);
        play.FlatStyle = FlatStyle.Flat; play.BackColor = ConnectDialog.ACC; play.ForeColor = Color.White;
        play.FlatAppearance.BorderSize = 0;
        play.Click += (_, __) => DoPlay();
        AcceptButton = play;

        status.Text = ""; status.ForeColor = ConnectDialog.DIM;
        status.AutoSize = false; status.Size = new Size(516, 40); status.Location = new Point(22, 356);

        Controls.Add(movies); Controls.Add(lbl); Controls.Add(budget); Controls.Add(play); Controls.Add(status);

        // The setup file holds user= and password= lines; without it no login is made.
        if (File.Exists(setup)) {
            // Missing lines leave the user or password empty, and the login is still attempted
            // with those values.
            string user = "", pw = "";
            foreach (var l in File.ReadAllLines(setup)) {
                // Substring(5) and Substring(9) skip "user=" and "password="; the user name is
                // trimmed, while the password keeps any spaces.
                if (l.StartsWith("user=")) user = l.Substring(5).Trim();
                else if (l.StartsWith("password=")) pw = l.Substring(9);
            }
            // An empty reply from Login counts as failure; the window still opens and still asks
            // for the movie list.
            if (link.Login(user, pw) == "") Say("Login failed for " + user + " at " + link.Url + ".", true);
        }

        foreach (string id in Player.Movies(link, Program.Env("FLEX_LIMIT", "20"))) movies.Items.Add(id);
        // Preselecting the first id lets Play work without a click; with an empty list nothing is
        // selected and an empty id is passed.
        if (movies.Items.Count > 0) movies.SelectedIndex = 0;
    }

    void DoPlay() {
        // Player.Play runs on the UI thread and blocks it, so Play is disabled and DoEvents paints
        // the status before the download starts.
        play.Enabled = false;
        Say("Downloading…", false);
        Application.DoEvents();
        // The budget is in kbps, from 0 (no budget) to 1000000, and is cast to long.
        var r = player.Play(movies.SelectedItem as string ?? "", (long)budget.Value);
        // An empty Error means success.
        if (r.Error == "") Say("rung " + r.Rung + ": " + r.Segments + " segments, " + r.Bytes + " bytes, last " + r.LastFile, false);
        else Say("Play failed: " + r.Error, true);
        play.Enabled = true;
    }

    void Say(string text, bool error) {
        status.ForeColor = error ? Color.FromArgb(229, 122, 122) : ConnectDialog.DIM;
        status.Text = text;
    }
}
