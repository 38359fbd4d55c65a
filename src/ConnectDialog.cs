/*
 * A modal dialog that collects either a direct server address or relay account details, then
 * connects through the shared Link instance. DoConnect does the work for the OK button and for
 * Enter in a field or on the form. It takes the relay route only when relay URL, account and
 * secret are all filled in. Otherwise it tries the typed address, then the address Link last
 * remembered. On success it copies link.Url into ChosenUrl and closes with OK; on failure it stays
 * open and shows the reason in hint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

class ConnectDialog : Form {
    /// <summary>
    /// The constructor replaces these four with the boxes Field builds and adds to the form, and
    /// those are the ones DoConnect reads.
    /// </summary>
    readonly TextBox address = new(), relayUrl = new(), account = new(), secret = new();
    readonly Label hint = new();
    readonly Button connect = new();
    Link link;
    public string ChosenUrl = "";

    internal static readonly Color BG = Color.FromArgb(13, 16, 22), PANEL = Color.FromArgb(22, 27, 36),
                          INK = Color.FromArgb(232, 237, 245), DIM = Color.FromArgb(139, 152, 171),
                          ACC = Color.FromArgb(91, 99, 211);

    public ConnectDialog(Link lk, string initial) {
        link = lk;
        Text = "Connect to Flex";
        // Lets the form's KeyDown handler see key presses before the focused control does.
        KeyPreview = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 404);
        BackColor = BG;
        ForeColor = INK;
        Font = new Font("Segoe UI", 9.5f);

        var h1 = new Label { Text = "Connect to a Flex Server", Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = INK, AutoSize = true, Location = new Point(22, 18) };
        var sub = new Label { Text = "Enter the server address, or an account name if a relay is set.", ForeColor = DIM, AutoSize = true, Location = new Point(22, 48) };

        address  = Field("Server address", "192.168.1.50:53000", 22, 80);
        relayUrl = Field("Relay URL (optional)", "relay.example.com", 22, 136);
        account  = Field("Account name", "my-home", 22, 192);
        secret   = Field("Account secret", "", 22, 248, password: true);

        hint.Text = ""; hint.ForeColor = DIM;
        hint.AutoSize = false; hint.Size = new Size(516, 40); hint.Location = new Point(22, 312);

        connect.Text = "OK"; connect.Size = new Size(96, 32); connect.Location = new Point(442, 358);
        connect.FlatStyle = FlatStyle.Flat; connect.BackColor = ACC; connect.ForeColor = Color.White;
        connect.FlatAppearance.BorderSize = 0;
        connect.Click += (_, __) => DoConnect();

        var cancel = new Button { Text = "Cancel", Size = new Size(96, 32), Location = new Point(340, 358) };
        cancel.FlatStyle = FlatStyle.Flat; cancel.BackColor = PANEL; cancel.ForeColor = INK;
        cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Color.FromArgb(35, 42, 54);
        cancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        CancelButton = cancel;
        AcceptButton = connect;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoConnect(); } };

        Controls.Add(h1); Controls.Add(sub);
        Controls.Add(address); Controls.Add(relayUrl); Controls.Add(account); Controls.Add(secret);
        Controls.Add(hint); Controls.Add(cancel); Controls.Add(connect);

        // A null or empty initial leaves the address box blank.
        if (!string.IsNullOrEmpty(initial)) address.Text = initial;
    }

    /// <summary>
    /// Puts a dim caption at (x, y) and a 476-pixel box 20 pixels below it, adds both to the form,
    /// and returns the box; callers space fields 56 pixels apart so each pair clears the next.
    /// </summary>
    TextBox Field(string label, string placeholder, int x, int y, bool password = false) {
        var lbl = new Label { Text = label, ForeColor = DIM, AutoSize = true, Location = new Point(x, y) };
        var tb  = new TextBox { Location = new Point(x, y + 20), Size = new Size(476, 24), BackColor = PANEL, ForeColor = INK,
                                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
        if (password) tb.UseSystemPasswordChar = true;
        tb.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoConnect(); } };
        Controls.Add(lbl); Controls.Add(tb);
        return tb;
    }

    void DoConnect() {
        // Address, relay URL and account are trimmed; the secret is used exactly as typed.
        string addr = (address.Text ?? "").Trim();
        string url  = (relayUrl.Text ?? "").Trim();
        string acct = (account.Text ?? "").Trim();
        string sec  = (secret.Text ?? "");

        // At least one of address or account is required; a relay URL or secret alone is not
        // enough.
        if (addr == "" && acct == "") {
            hint.ForeColor = Color.FromArgb(229, 122, 122);
            hint.Text = "Enter a server address or an account name.";
            return;
        }

        // The connect calls below block the UI thread, so DoEvents lets the disabled button and
        // the new hint paint before they start.
        connect.Enabled = false;
        hint.ForeColor = DIM;
        hint.Text = (url != "" && acct != "") ? "Asking the relay where the server is…" : "Connecting…";
        Application.DoEvents();

        // The relay route needs all three values; with any of them missing it falls through to the
        // direct path, so an account typed without a secret is not used.
        if (url != "" && acct != "" && sec != "") {
            if (link.ConnectViaRelay(url, acct, sec)) {
                ChosenUrl = link.Url;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            hint.ForeColor = Color.FromArgb(229, 122, 122);
            // ConnectViaRelay has already set LastError to the relay, identity or reach failure;
            // re-enabling the button allows a retry.
            hint.Text = Link.LastError;
            connect.Enabled = true;
            return;
        }

        // A blank address goes straight to the remembered server, and a failed one falls back to
        // it too; link.Url ends as whichever was tried last.
        bool ok = addr != "" && link.Connect(addr);
        if (!ok && Link.remembered != "") ok = link.Connect(Link.remembered);
        connect.Enabled = true;

        if (!ok) {
            hint.ForeColor = Color.FromArgb(229, 122, 122);
            // Names the typed address, else the remembered one, else "the server".
            string what = addr == "" ? (Link.remembered != "" ? Link.remembered : "the server") : addr;
            bool lan = System.Net.IPAddress.TryParse(what.Replace("http://","").Replace("https://","").Split(':')[0], out var a)
                       && !a.IsIPv6LinkLocal
                       && (a.ToString().StartsWith("192.168.") || a.ToString().StartsWith("10.") || a.ToString().StartsWith("172."));
            hint.Text = lan
                ? ("Cannot reach " + what + ". On the server: set Bind to * (Settings → Network) and allow TCP 53000 in Windows Firewall.")
                : ("Could not reach " + what + ".");
            return;
        }

        ChosenUrl = link.Url;
        DialogResult = DialogResult.OK;
        Close();
    }
}
