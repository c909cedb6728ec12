/*
 * Shows a fixed-size status window reporting whether the local signing server started and which
 * certificate names it found, plus a tray icon that keeps the app reachable while the window is
 * hidden. Program calls ShowReady or ShowError once startup finishes; each replaces the status and
 * hint text and the list contents. Minimizing hides the window and removes it from the taskbar; a
 * tray double-click or the "Abrir" item brings it back. The Encerrar button and the tray
 * "Encerrar" item both close the form, and closing disposes the tray icon.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace VelsaRio.Api;

/// <summary>Janela visível — o app descritivo aparece na barra de tarefas do Windows.</summary>
internal sealed class DesktopWindow : Form
{
    /// <summary>
    /// _status, _hint and _certs are set once in the constructor and then rewritten only by
    /// ShowReady and ShowError.
    /// </summary>
    private readonly Label _status;
    private readonly Label _hint;
    private readonly ListBox _certs;
    private readonly NotifyIcon _tray;

    private static readonly Color Navy = Color.FromArgb(16, 42, 67);
    private static readonly Color Ink = Color.FromArgb(16, 42, 67);
    private static readonly Color Muted = Color.FromArgb(98, 114, 130);
    private static readonly Color Line = Color.FromArgb(203, 213, 225);
    private static readonly Color Page = Color.FromArgb(248, 250, 252);

    public DesktopWindow()
    {
        Text = "Assinador";
        StartPosition = FormStartPosition.CenterScreen;
        // Every control uses a fixed Location and Size with no anchors, so the border is fixed and
        // maximizing is disabled to keep the 460 by 430 layout intact.
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(460, 430);
        BackColor = Page;
        Font = new Font("Segoe UI", 9.75f);

        try
        {
            // Takes the icon associated with the executable; if that throws, the form keeps its
            // default icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // ícone padrão da aplicação
        }

        // The header is docked to the top at 64 pixels, and its children are positioned absolutely
        // inside it.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = Navy,
            Padding = new Padding(16, 12, 16, 12)
        };

        var logo = new PictureBox
        {
            Size = new Size(36, 36),
            Location = new Point(16, 14),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadLogo()
        };

        var title = new Label
        {
            AutoSize = false,
            Location = new Point(60, 12),
            Size = new Size(380, 22),
            ForeColor = Color.White,
            BackColor = Navy,
            Font = new Font("Segoe UI Semibold", 12.5f, FontStyle.Bold),
            Text = "Assinador"
        };

        var subtitle = new Label
        {
            AutoSize = false,
            Location = new Point(60, 34),
            Size = new Size(380, 18),
            ForeColor = Color.FromArgb(191, 219, 233),
            BackColor = Navy,
            Font = new Font("Segoe UI", 8.5f),
            Text = "docsign.example · neste computador"
        };

        header.Controls.Add(logo);
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        // The status label starts at y = 80, just below the 64-pixel header.
        _status = new Label
        {
            AutoSize = false,
            Location = new Point(20, 80),
            Size = new Size(420, 24),
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = Ink,
            Text = "Iniciando…"
        };

        _hint = new Label
        {
            AutoSize = false,
            Location = new Point(20, 108),
            Size = new Size(420, 40),
            ForeColor = Muted,
            Text = "Aguarde um instante."
        };

        var certTitle = new Label
        {
            AutoSize = false,
            Location = new Point(20, 156),
            Size = new Size(420, 20),
            ForeColor = Ink,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            Text = "Certificados neste computador"
        };

        // With IntegralHeight off, the list keeps its exact 170-pixel height instead of shrinking
        // to fit whole rows.
        _certs = new ListBox
        {
            Location = new Point(20, 180),
            Size = new Size(420, 170),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Ink,
            IntegralHeight = false
        };

        var close = new Button
        {
            Text = "Encerrar",
            Location = new Point(324, 364),
            Size = new Size(116, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Ink,
            Cursor = Cursors.Hand
        };
        close.FlatAppearance.BorderColor = Line;
        // Close raises FormClosed, which disposes the tray icon here and stops the server in
        // Program.
        close.Click += (_, _) => Close();

        Controls.Add(header);
        Controls.Add(_status);
        Controls.Add(_hint);
        Controls.Add(certTitle);
        Controls.Add(_certs);
        Controls.Add(close);

        // If the form's Icon is null, the tray falls back to the system application icon.
        _tray = new NotifyIcon
        {
            Text = "Assinador",
            Icon = Icon ?? SystemIcons.Application,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();

        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Abrir", null, (_, _) => RestoreFromTray());
        trayMenu.Items.Add("Encerrar", null, (_, _) => Close());
        _tray.ContextMenuStrip = trayMenu;

        // Minimize-to-tray: the window is hidden and removed from the taskbar, while the tray icon
        // stays visible.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                ShowInTaskbar = false;
            }
        };

        FormClosed += (_, _) =>
        {
            // Hiding the icon before disposing it removes it from the notification area right
            // away.
            _tray.Visible = false;
            _tray.Dispose();
        };
    }

    /// <summary>
    /// Does nothing on a disposed form. An empty list shows two instruction lines; otherwise at
    /// most 12 names are listed, so 15 names show 12 entries plus "… e mais 3".
    /// </summary>
    public void ShowReady(IReadOnlyList<string> certNames)
    {
        if (IsDisposed)
            return;
        _status.Text = "Pronto para assinar";
        _hint.Text = "Deixe esta janela aberta e volte ao site VelsaRio.\nClique em “Ler certificados do Windows”.";

        _certs.Items.Clear();
        if (certNames.Count == 0)
        {
            _certs.Items.Add("Nenhum certificado com chave encontrado neste Windows.");
            _certs.Items.Add("Instale o .pfx (usuário atual) e abra o aplicativo de novo.");
            return;
        }

        foreach (var name in certNames.Take(12))
        {
            _certs.Items.Add(name);
        }

        if (certNames.Count > 12)
        {
            _certs.Items.Add($"… e mais {certNames.Count - 12}");
        }
    }

    /// <summary>
    /// Clears the list so it never shows certificates left over from a previous state.
    /// </summary>
    public void ShowError(string message)
    {
        if (IsDisposed)
            return;
        _status.Text = "Não foi possível iniciar";
        _hint.Text = message;
        _certs.Items.Clear();
    }

    /// <summary>
    /// Puts the window back in the taskbar, shows it, restores it from minimized and brings it to
    /// the front, in that order.
    /// </summary>
    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Uses the first manifest resource whose name ends in logo.png, compared without case. It
    /// returns null when there is none, and the PictureBox then stays empty.
    /// </summary>
    private static Image? LoadLogo()
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return null;
        // GDI+ reads the image from the stream while it lives, so the stream is left open with it.
        var stream = asm.GetManifestResourceStream(name);
        return stream is null ? null : Image.FromStream(stream);
    }
}
