/*
 * Hosts the main window: sidebar radio buttons call Show with a page index, which creates each
 * view on its first visit, reloads it on later visits and places it in Host. Licenca is loaded in
 * the constructor before the first Show, and every Show checks Licenca.Valida again, sending the
 * user to page 3 while it is false. The banner is refreshed on each page switch and whenever the
 * page-3 view raises LicencaMudou.
 */
using Avalonia.Controls;
using Avalonia.Themes.Fluent;
using WCracha.Services;
using WCracha.Views;

namespace WCracha;

/// <summary>Janela principal do WCracha 6: barra lateral de navegação e painel de conteúdo.</summary>
public partial class MainWindow : Window
{
    private PeopleView? _people;
    private DesignerView? _designer;
    private PrintView? _print;
    private SobreView? _about;

    public MainWindow()
    {
        InitializeComponent();

        // abre sempre em tela cheia: se o SO desmaximizar a janela, restaura o "maximizado"
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty && WindowState == WindowState.Normal)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => WindowState = WindowState.Maximized);
        };

        Licenca.Carregar();
        VersionText.Text = "v" + Licenca.Versao + " · Avalonia";
        Title = "WCracha " + Licenca.Versao + " — Crachás em PVC";
        Show(Licenca.Valida ? 0 : 3);

        // The handlers act only on IsChecked true, because the radio button being unchecked in the
        // same group also raises IsCheckedChanged.
        NavPeople.IsCheckedChanged += (_, _) => { if (NavPeople.IsChecked == true) Show(0); };
        NavDesign.IsCheckedChanged += (_, _) => { if (NavDesign.IsChecked == true) Show(1); };
        NavPrint.IsCheckedChanged += (_, _) => { if (NavPrint.IsChecked == true) Show(2); };
        NavAbout.IsCheckedChanged += (_, _) => { if (NavAbout.IsChecked == true) Show(3); };
    }

    /// <summary>Atualiza o banner conforme o estado da licença (vencida ou perto de vencer).</summary>
    private void RefreshBanner()
    {
        if (!Licenca.Valida)
        {
            Banner.IsVisible = true;
            Banner.Background = Avalonia.Media.Brush.Parse("#FEE2E2");
            BannerText.Foreground = Avalonia.Media.Brush.Parse("#991B1B");
            BannerText.Text = "Licença de uso vencida ou inválida. Aplique uma nova licença em Sobre.";
        }
        else if (Licenca.DiasRestantes <= 30)
        {
            Banner.IsVisible = true;
            Banner.Background = Avalonia.Media.Brush.Parse("#FEF3C7");
            BannerText.Foreground = Avalonia.Media.Brush.Parse("#92400E");
            BannerText.Text = $"A licença de uso vence em {Licenca.DiasRestantes} dia(s) ({Licenca.Info.Validade:dd/MM/yyyy}). Entre em contato com a {Licenca.Info.Empresa} para renovar.";
        }
        else Banner.IsVisible = false;
    }

    private void Show(int page)
    {
        Licenca.RegistrarData();
        RefreshBanner();
        if (!Licenca.Valida && page != 3)
        {
            // Checking NavAbout fires its handler, which calls Show(3) again, and that call
            // renders the page.
            NavAbout.IsChecked = true;   // bloqueado: só a tela Sobre
            return;
        }
        switch (page)
        {
            case 0:
                if (_people == null) _people = new PeopleView(); else _people.Reload();
                Host.Content = _people;
                break;
            case 1:
                if (_designer == null) _designer = new DesignerView(); else _designer.Reload();
                Host.Content = _designer;
                break;
            case 2:
                if (_print == null) _print = new PrintView(); else _print.Reload();
                Host.Content = _print;
                break;
            case 3:
                // LicencaMudou is subscribed only when the view is created, so repeat visits call
                // Atualizar without attaching the handler twice.
                if (_about == null) { _about = new SobreView(); _about.LicencaMudou += RefreshBanner; }
                else _about.Atualizar();
                Host.Content = _about;
                break;
        }
    }
}
