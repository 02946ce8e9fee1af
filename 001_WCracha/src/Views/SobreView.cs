/*
 * Builds an About page from the static Licenca state, with no database access. Atualizar clears
 * _root and rebuilds everything: a red warning when the licence is not valid, then a two-column
 * grid holding a product and developer card and a licence card. The licence card takes the pasted
 * text in _token. Aplicar passes that text to Licenca.Aplicar, rebuilds the page, shows the
 * returned message in _resultado and raises LicencaMudou.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using WCracha.Services;
using System.Diagnostics;
using A = Avalonia.Controls;

namespace WCracha.Views;

/// Sobre: informações do desenvolvedor e da licença, com aplicação de nova licença.
/// Não depende de banco de dados, então continua acessível mesmo com a licença vencida.
public class SobreView : UserControl {
    /// <summary>
    /// Only container Atualizar rebuilds; everything the page shows hangs under it.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(24), Spacing = 16 };
    /// <summary>
    /// Multi-line so a pasted licence keeps any line breaks; only Aplicar reads it, and it is
    /// emptied only after a successful apply.
    /// </summary>
    private readonly TextBox _token = new() {
        Watermark = "Cole aqui a nova licença enviada pelo desenvolvedor",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 90,
    };
    /// <summary>
    /// Shows the message of the last apply attempt; it stays empty until Aplicar first runs.
    /// </summary>
    private readonly TextBlock _resultado = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    /// Disparado após cada tentativa de aplicar uma licença, para a janela principal reavaliar o estado.
    public event System.Action LicencaMudou;

    public SobreView() {
        // The ScrollViewer keeps the warning and both cards reachable when the window is shorter
        // than the content.
        Content = new ScrollViewer { Content = _root, Background = new SolidColorBrush(UiKit.Surface) };
        // Fills the page at construction so it has content before it is first shown.
        Atualizar();
    }

    static A.Border Card(A.Control content) => new() {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(24),
        Child = content,
        BoxShadow = new BoxShadows(new BoxShadow { Blur = 12, OffsetY = 2, Color = Color.Parse("#14000000") }),
    };

    static void Abrir(string alvo) {
        try {
            // UseShellExecute is needed so a mailto: or http target goes to the system's default
            // handler instead of being started as an executable; any failure is swallowed.
            Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true }); // e-mail ou navegador
        } catch {
            // sem aplicativo padrão configurado; o dado continua visível e copiável
        }
    }

    /// Texto simples que reage ao clique como um link.
    static A.Control Link(string texto, string alvo) {
        // A flat, borderless Button looks like text but still gets click and keyboard activation.
        A.Button link = new() {
            Content = texto,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(UiKit.Accent),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The lambda captures alvo, so each link opens its own target.
        link.Click += (_, _) => Abrir(alvo);
        return link;
    }

    static A.Control Linha(string rotulo, string valor) {
        // The label takes the star column and the value sits in the Auto column, so values line up
        // on the right edge of the card.
        Grid g = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
        g.Children.Add(UiKit.Label(rotulo));
        TextBlock v = new() { Text = valor, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(v, 1);
        g.Children.Add(v);
        return g;
    }

    static A.Control Etiqueta(string texto, string fundo, string cor) => new A.Border {
        Background = new SolidColorBrush(Color.Parse(fundo)),
        CornerRadius = new CornerRadius(20),
        Padding = new Thickness(12, 4),
        Child = new TextBlock { Text = texto, Foreground = new SolidColorBrush(Color.Parse(cor)), FontWeight = FontWeight.SemiBold, FontSize = 12 },
    };

    public void Atualizar() {
        _root.Children.Clear();
        // _token e _resultado são reaproveitados: saem do cartão antigo antes de entrar no novo.
        if (_token.Parent is Panel antigo) { antigo.Children.Remove(_token); antigo.Children.Remove(_resultado); }
        _root.Children.Add(new TextBlock { Text = "Sobre o aplicativo", FontSize = 24, FontWeight = FontWeight.Bold });
        _root.Children.Add(UiKit.Label("Informações do desenvolvedor e da licença de uso."));

        // Read once so the warning and both cards describe the same licence snapshot.
        LicencaInfo info = Licenca.Info;

        // Aviso destacado quando o programa está bloqueado
        if (!Licenca.Valida) {
            // With licence data the message names the expiry date; without it, it uses
            // Licenca.Erro, or the generic text when Erro is null.
            string motivo = info != null
                ? $"A licença de uso venceu em {info.Validade:dd/MM/yyyy}. O uso do programa está bloqueado até a renovação."
                : Licenca.Erro ?? "Licença de uso inválida.";
            // A contact hint is added only when the licence data is known.
            if (info != null) motivo += $" Fale com a {info.Empresa} para renovar.";
            _root.Children.Add(new A.Border {
                Background = new SolidColorBrush(Color.Parse("#FEE2E2")),
                BorderBrush = new SolidColorBrush(Color.Parse("#FCA5A5")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12),
                Child = new TextBlock { Text = motivo, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#991B1B")) },
            });
        }

        // Two equal star columns with a fixed 16-unit spacer between them; card2 goes in column 2
        // so the middle column stays empty.
        Grid grade = new() { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        grade.Children.Add(Card(BuildApp(info)));
        A.Border card2 = Card(BuildLicenca(info));
        Grid.SetColumn(card2, 2);
        grade.Children.Add(card2);
        _root.Children.Add(grade);
    }

    A.Control BuildApp(LicencaInfo info) {
        StackPanel s = new() { Spacing = 4 };

        // Logomarca + nome do produto
        StackPanel cab = new() { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 4) };
        // If the image asset cannot be loaded, the exception is swallowed and the header shows
        // only the product name.
        try {
            cab.Children.Add(new A.Image {
                Width = 56, Height = 56,
                Source = new Bitmap(AssetLoader.Open(new System.Uri("avares://WCracha/Assets/app.png"))),
            });
        } catch { /* asset ausente: o nome do produto basta */ }
        cab.Children.Add(new TextBlock { Text = "WCracha", FontSize = 26, FontWeight = FontWeight.ExtraBold, VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(cab);

        s.Children.Add(UiKit.Label($"Crachás em PVC 54 × 85 · versão {Licenca.Versao}"));

        s.Children.Add(new A.Border { Height = 1, Background = new SolidColorBrush(UiKit.Line), Margin = new Thickness(0, 12) });
        // The developer's contact details come from the licence data, so none can be shown when it
        // could not be read.
        if (info != null) {
            s.Children.Add(UiKit.Label("Desenvolvido por", 12));
            s.Children.Add(new TextBlock { Text = info.Empresa, FontSize = 18, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 8) });
            s.Children.Add(Contato("☎", new TextBlock { Text = info.Fone, VerticalAlignment = VerticalAlignment.Center }));
            // The mailto: prefix makes Abrir hand the address to the default e-mail client.
            s.Children.Add(Contato("✉", Link(info.Email, "mailto:" + info.Email)));
            s.Children.Add(Contato("🌐", Link("www.fenvino.example", "http://www.fenvino.example")));
        } else {
            s.Children.Add(UiKit.Label("Dados do desenvolvedor indisponíveis: a licença não pôde ser verificada."));
        }
        return s;
    }

    /// Uma linha de contato: ícone à esquerda, conteúdo à direita.
    static A.Control Contato(string icone, A.Control c) {
        StackPanel l = new() { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 2) };
        l.Children.Add(new TextBlock { Text = icone, Width = 20, VerticalAlignment = VerticalAlignment.Center });
        l.Children.Add(c);
        return l;
    }

    A.Control BuildLicenca(LicencaInfo info) {
        StackPanel s = new() { Spacing = 4 };

        Grid cab = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        cab.Children.Add(new TextBlock { Text = "Licença de uso", FontSize = 16, FontWeight = FontWeight.Bold });
        // Badge precedence: no data gives Inválida; data but not valid gives Vencida; valid with
        // 30 or fewer days left gives a countdown; anything else gives Válida. Example:
        // DiasRestantes 12 shows "Vence em 12 dia(s)", while 31 shows Válida.
        A.Control estado = info == null
            ? Etiqueta("Inválida", "#FEE2E2", "#991B1B")
            : !Licenca.Valida
                ? Etiqueta("Vencida", "#FEE2E2", "#991B1B")
                : Licenca.DiasRestantes <= 30
                    ? Etiqueta($"Vence em {Licenca.DiasRestantes} dia(s)", "#FEF3C7", "#92400E")
                    : Etiqueta("Válida", "#DCFCE7", "#166534");
        Grid.SetColumn(estado, 1);
        cab.Children.Add(estado);
        s.Children.Add(cab);

        // The holder and date rows appear only when licence data exists; the dates use
        // day/month/year format.
        if (info != null) {
            s.Children.Add(Linha("Licenciado para", info.Cliente));
            s.Children.Add(Linha("Emitida em", info.EmitidaEm.ToString("dd/MM/yyyy")));
            s.Children.Add(Linha("Válida até", info.Validade.ToString("dd/MM/yyyy")));
        }

        s.Children.Add(new A.Border { Height = 1, Background = new SolidColorBrush(UiKit.Line), Margin = new Thickness(0, 12) });
        s.Children.Add(new TextBlock {
            Text = "Para prorrogar o uso, cole abaixo a nova licença enviada pelo desenvolvedor. Somente licenças assinadas por ele são aceitas.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        });
        s.Children.Add(_token);

        // The Aplicar method group is passed as the click handler.
        var aplicar = UiKit.Btn("Aplicar licença", Aplicar, primary: true);
        aplicar.HorizontalAlignment = HorizontalAlignment.Left;
        aplicar.Margin = new Thickness(0, 6, 0, 0);
        s.Children.Add(aplicar);
        s.Children.Add(_resultado);
        return s;
    }

    /// <summary>
    /// The page is rebuilt before the result is written, so the cards already show the state after
    /// the attempt when the message appears.
    /// </summary>
    void Aplicar() {
        var (ok, msg) = Licenca.Aplicar(_token.Text);
        Atualizar(); // a validade exibida vira a nova (ou continua a vencida anterior)
        _resultado.Text = msg;
        _resultado.Foreground = new SolidColorBrush(Color.Parse(ok ? "#166534" : "#991B1B"));
        // The text is cleared only on success, so a rejected licence stays in the box to be
        // corrected.
        if (ok) {
            _token.Text = "";
        }
        // Raised after failures too, so the owner re-checks the licence state after every attempt.
        LicencaMudou?.Invoke();
    }
}
