/*
 * Exercises the program's screens (main window, template editor, people register, licence page,
 * printing and the webcam dialog) as xUnit tests on Avalonia's headless platform. The helpers read
 * private fields by reflection, find buttons by their exact text, raise Click and pump the
 * dispatcher so that handlers and queued work finish before each assertion. The tests share real
 * files under Storage.Root and the database, and most of them remove the people, elements or files
 * they create so that later tests start from the same data.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WCracha.Models;
using WCracha.Services;
using WCracha.Views;
using Xunit;

namespace WCracha.Tests;

// Janela principal, editor de modelos e cadastro de pessoas, pela plataforma headless.
public class TelasTests
{
    /// <summary>
    /// The static constructor runs before the first test touches the class, so Storage and Db are
    /// set up once for every test.
    /// </summary>
    static TelasTests() { Storage.Init(); Db.Init(); }

    /// <summary>
    /// Looks the field up by its exact private name at run time. If a view renames the field,
    /// GetField returns null and the call throws, so the break shows up only when the tests run.
    /// </summary>
    static T Campo<T>(object o, string nome) =>
        (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Only buttons whose Content is a plain string can match. The text must match character for
    /// character, including emoji and spacing, and First throws if no button has it.
    /// </summary>
    static Button Botao(ILogical raiz, string texto) =>
        raiz.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == texto);

    /// <summary>
    /// Raises the routed Click directly rather than simulating a pointer. RunJobs then drains
    /// queued dispatcher work, but it does not run timers; Esperar is used for those.
    /// </summary>
    static void Clicar(Button b) { b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Dispatcher.UIThread.RunJobs(); }

    // Deixa o laço do Dispatcher rodar (timers inclusive) por ms milissegundos.
    static void Esperar(int ms) => Dispatcher.UIThread.MainLoop(new CancellationTokenSource(ms).Token);

    /// <summary>
    /// Hosts the control in a shown window so it is attached, measured and laid out. The fixed size
    /// keeps the pixel coordinates used by the drag and capture tests the same from run to run.
    /// </summary>
    static Window Abrir(Control c) { var w = new Window { Content = c, Width = 1380, Height = 860 }; w.Show(); Dispatcher.UIThread.RunJobs(); return w; }

    // Responde "sim" (botão com o texto dado) ao diálogo aberto sobre a janela.
    static void Confirmar(Window w, string sim)
    {
        // Runs pending jobs first so the dialog opened by the previous click exists; Last takes
        // the most recently opened owned window.
        Dispatcher.UIThread.RunJobs();
        Clicar(Botao(w.OwnedWindows.Last(), sim));
    }

    [AvaloniaFact]
    public void MainWindow_troca_paginas_e_com_licenca_vencida_so_abre_Sobre()
    {
        // With no licence file on disk, navigation to every page is allowed.
        File.Delete(Path.Combine(Storage.Root, "licenca.json"));
        var w = new MainWindow(); w.Show();
        Assert.IsType<PeopleView>(w.Host.Content);
        w.NavDesign.IsChecked = true;
        Assert.IsType<DesignerView>(w.Host.Content);
        w.NavPrint.IsChecked = true;
        Assert.IsType<PrintView>(w.Host.Content);
        w.NavAbout.IsChecked = true;
        Assert.IsType<SobreView>(w.Host.Content);
        w.Close();

        // Moves the program's seen date far ahead, which makes the licence count as expired: the
        // window opens on Sobre, shows the banner and refuses other pages.
        ServicosTests.DataVista(new DateTime(2031, 1, 1));
        var v = new MainWindow(); v.Show();
        Assert.IsType<SobreView>(v.Host.Content);
        Assert.True(v.Banner.IsVisible);
        v.NavDesign.IsChecked = true;
        Assert.IsType<SobreView>(v.Host.Content);
        v.Close();
        // Removes the licence written during the test and reloads it, so the in-memory licence
        // matches the disk for the next tests.
        File.Delete(Path.Combine(Storage.Root, "licenca.json"));
        Licenca.Carregar();
    }

    [AvaloniaFact]
    public void Editor_adiciona_move_desfaz_refaz_e_salva_sozinho()
    {
        var d = new DesignerView();
        var w = Abrir(d);
        // The test holds the same template instance the editor mutates, so each edit can be
        // checked through t.
        var t = Campo<BadgeTemplate>(d, "_t");
        var n = t.Front.Elements.Count;
        Clicar(Botao(d, "▭  Retângulo"));
        Assert.Equal(n + 1, t.Front.Elements.Count);
        var el = t.Front.Elements[^1];
        Assert.Equal(ElementKind.Rectangle, el.Kind);
        var x = el.X;
        // Right arrow nudges the just-added element by 0.5 mm.
        d.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Right });
        Assert.Equal(x + 0.5, el.X);
        // The first Ctrl+Z undoes only the nudge; the second removes the added rectangle; Ctrl+Y
        // puts it back.
        d.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Z, KeyModifiers = KeyModifiers.Control });
        Assert.Equal(x, t.Front.Elements[^1].X);
        d.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Z, KeyModifiers = KeyModifiers.Control });
        Assert.Equal(n, t.Front.Elements.Count);
        d.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Y, KeyModifiers = KeyModifiers.Control });
        Assert.Equal(n + 1, t.Front.Elements.Count);
        // salvamento automático 900 ms depois da última edição
        Esperar(2000);
        // Reads from disk and matches by FilePath; Single fails if no saved template, or more than
        // one, has that path.
        var gravado = Storage.LoadTemplates().Single(x => x.FilePath == t.FilePath);
        Assert.Equal(n + 1, gravado.Front.Elements.Count);
        Clicar(Botao(d, "🗑"));
        // canto de um QR solto meio milímetro além do centro do cartão: o ímã não o deixa retangular
        Clicar(Botao(d, "▦  QR Code"));
        var qr = t.Front.Elements[^1];
        var s = Campo<DesignSurface>(d, "_surface");
        // Converts card millimetres to window pixels by scaling and then translating from the
        // surface to the window; for example, with Scale 4 the point (10, 5) mm lands at (40, 20)
        // in surface coordinates.
        Point Tela(double x, double y) => s.TranslatePoint(new Point(x * s.Scale, y * s.Scale), w)!.Value;
        var canto = (x: qr.X + qr.W, y: qr.Y + qr.H);
        // Drags the bottom-right corner horizontally to just past the card's centre, keeping its
        // height.
        w.MouseDown(Tela(canto.x, canto.y), MouseButton.Left);
        w.MouseMove(Tela(t.WidthMm / 2 + 0.5, canto.y));
        w.MouseUp(Tela(t.WidthMm / 2 + 0.5, canto.y), MouseButton.Left);
        Assert.Equal(qr.W, qr.H);
        Clicar(Botao(d, "🗑"));
        // Lets the autosave write the template after both deletions, before the window closes.
        Esperar(1500);
        w.Close();
    }

    [AvaloniaFact]
    public void Editor_novo_duplica_e_exclui_modelo()
    {
        var d = new DesignerView();
        var w = Abrir(d);
        // Counts on disk, so the +2 below shows that both the new and the duplicated template are
        // written at once.
        var antes = Storage.LoadTemplates().Count;
        Clicar(Botao(d, "＋"));
        var novo = Campo<BadgeTemplate>(d, "_t");
        Assert.StartsWith("Novo modelo", novo.Name);
        Clicar(Botao(d, "Duplicar"));
        var copia = Campo<BadgeTemplate>(d, "_t");
        Assert.Equal(novo.Name + " (cópia)", copia.Name);
        Assert.Equal(antes + 2, Storage.LoadTemplates().Count);
        Clicar(Botao(d, "Excluir"));
        Confirmar(w, "Excluir");
        Assert.False(File.Exists(copia.FilePath));
        Assert.NotSame(copia, Campo<BadgeTemplate>(d, "_t"));
        // The first new template is removed straight through Storage, bypassing the dialog.
        Storage.Delete(novo);
        w.Close();
    }

    [AvaloniaFact]
    public void Pessoas_exige_nome_grava_e_exclui_com_confirmacao()
    {
        var v = new PeopleView();
        var w = Abrir(v);
        Clicar(Botao(v, "＋ Nova pessoa"));
        // Saving with an empty name is refused and only the message is set.
        Clicar(Botao(v, "Salvar"));
        Assert.Equal("Informe o nome.", Campo<TextBlock>(v, "_msg").Text);
        Campo<TextBox>(v, "_nome").Text = "Teste da Tela";
        Dispatcher.UIThread.RunJobs();
        Campo<TextBox>(v, "_nasc").Text = "31/02/2000"; // data inválida: marca a caixa
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(Campo<TextBox>(v, "_nasc").Background);
        Campo<TextBox>(v, "_nasc").Text = "15/03/2000";
        Dispatcher.UIThread.RunJobs();
        Clicar(Botao(v, "Salvar"));
        // Single also fails if an earlier run left a person with this name behind.
        var p = Db.List().Single(x => x.Nome == "Teste da Tela");
        // The date text is read as day/month/year.
        Assert.Equal(new DateTime(2000, 3, 15), p.DataNasc);
        // The lowercase search still finds "Teste da Tela", and the count of 1 relies on no other
        // person matching "tela".
        Campo<TextBox>(v, "_search").Text = "tela";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("1 pessoa(s)", Campo<TextBlock>(v, "_count").Text);
        // banco ilegível: a exclusão avisa na tela e a pessoa continua aberta
        var banco = File.ReadAllBytes(Storage.DbPath);
        File.WriteAllBytes(Storage.DbPath, new byte[4096]);
        Clicar(Botao(v, "Excluir"));
        Confirmar(w, "Excluir");
        // The database is restored before the assertion, so a failed assertion does not leave it
        // unreadable for later tests.
        File.WriteAllBytes(Storage.DbPath, banco);
        Assert.StartsWith("Erro ao excluir", Campo<TextBlock>(v, "_msg").Text);
        Clicar(Botao(v, "Excluir"));
        Confirmar(w, "Excluir");
        Assert.False(Db.Exists(p.Id));
        w.Close();
    }

    [AvaloniaFact]
    public void Sobre_recusa_licenca_colada_invalida_e_mostra_o_motivo()
    {
        // Starts from the licence on disk so the check below compares against a known state.
        Licenca.Carregar();
        var s = new SobreView();
        var w = Abrir(s);
        Campo<TextBox>(s, "_token").Text = "texto qualquer";
        Clicar(Botao(s, "Aplicar licença"));
        Assert.Equal("O texto informado não é uma licença.", Campo<TextBlock>(s, "_resultado").Text);
        // A rejected paste keeps the typed text and leaves the current licence valid.
        Assert.Equal("texto qualquer", Campo<TextBox>(s, "_token").Text);
        Assert.True(Licenca.Valida);
        w.Close();
    }

    [AvaloniaFact]
    public void Imprimir_filtra_seleciona_e_abre_o_pdf_na_pasta_Saida()
    {
        var a = new Person { Nome = "Impressão Alfa", Setor = "Portaria" }; Db.Save(a);
        var b = new Person { Nome = "Impressão Beta", Setor = "Portaria" }; Db.Save(b);
        var v = new PrintView();
        var w = Abrir(v);
        // Matches both people through their Setor; the count of 2 assumes no one else is in that
        // sector.
        Campo<TextBox>(v, "_search").Text = "portaria";
        Dispatcher.UIThread.RunJobs();
        var lista = Campo<ListBox>(v, "_list");
        Assert.Equal(2, lista.ItemCount);
        Clicar(Botao(v, "Selecionar todos"));
        // After selecting all, focus and preview rest on the last item, b.
        Assert.Equal(b.Id, Campo<Person>(v, "_focus").Id);
        Assert.Equal(b.Id, Campo<Rendering.BadgeView>(v, "_preview").Person!.Id);
        var antes = Directory.GetFiles(Storage.SaidaDir, "*.pdf");
        Clicar(Botao(v, "Abrir PDF"));
        // Only files that did not exist before the click are kept, and Single requires exactly one
        // new PDF.
        var pdf = Directory.GetFiles(Storage.SaidaDir, "*.pdf").Except(antes).Single();
        // Expects one page per side per person: 2 pages for two people on front only, or 4 when
        // the first template also has a back.
        var frente_e_verso = Storage.LoadTemplates()[0].HasBack ? 4 : 2;
        // Counts page objects; the lookahead skips "/Type /Pages", the page-tree node.
        Assert.Equal(frente_e_verso, System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(pdf), @"/Type /Page\b(?!s)").Count);
        Db.Delete(a.Id); Db.Delete(b.Id);
        w.Close();
    }

    // O campo de uma linha de formulário (UiKit.Row) pelo rótulo.
    static T Linha<T>(ILogical raiz, string rotulo) where T : Control =>
        raiz.GetLogicalDescendants().OfType<Grid>()
            .First(g => g.Children.Count == 2 && g.Children[0] is TextBlock { Text: var r } && r == rotulo).Children[1] as T ?? throw new InvalidOperationException(rotulo);

    [AvaloniaFact]
    public void Editor_painel_de_propriedades_altera_o_elemento()
    {
        var d = new DesignerView();
        var w = Abrir(d);
        var t = Campo<BadgeTemplate>(d, "_t");
        var i = t.Front.Elements.FindIndex(e => e.Kind == ElementKind.Text);
        var txt = t.Front.Elements[i];
        // Selecting rebuilds the property panel; RunJobs lets its rows exist before Linha searches
        // them.
        d.SelectIndex(i);
        Dispatcher.UIThread.RunJobs();
        Linha<NumericUpDown>(d, "Tamanho (pt)").Value = 20;
        // Index 2 of Alinhamento maps to TextAlign.Right, as asserted below.
        Linha<ComboBox>(d, "Alinhamento").SelectedIndex = 2;
        var campo = d.GetLogicalDescendants().OfType<ComboBox>().First(c => c.PlaceholderText == "Inserir campo da pessoa…");
        // Picking a field appends its placeholder to the element's text.
        campo.SelectedItem = "{SETOR}";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((20.0, TextAlign.Right), (txt.FontSize, txt.Align));
        Assert.EndsWith("{SETOR}", txt.Text);
        var f = t.Front.Elements.FindIndex(e => e.Kind == ElementKind.Photo);
        d.SelectIndex(f);
        Dispatcher.UIThread.RunJobs();
        // Index 2 of Formato maps to PhotoShape.Circle.
        Linha<ComboBox>(d, "Formato").SelectedIndex = 2;
        Assert.Equal(PhotoShape.Circle, t.Front.Elements[f].Shape);
        w.Close();
    }

    // Os pixels do controle no quadro que a janela desenha agora.
    static uint[] Pixels(Window w, Control c)
    {
        using var png = new MemoryStream();
        // This is real Skia output because TestApp turns off headless drawing; with headless
        // drawing the pixels would not reflect the card.
        w.CaptureRenderedFrame()!.Save(png);
        using var bmp = SkiaSharp.SKBitmap.Decode(png.ToArray());
        var o = c.TranslatePoint(default, w)!.Value;
        // Walks the control's rectangle row by row from its truncated window offset, skipping rows
        // and columns past the bitmap edge.
        return [.. from y in Enumerable.Range((int)o.Y, (int)c.Bounds.Height) where y < bmp.Height
                   from x in Enumerable.Range((int)o.X, (int)c.Bounds.Width) where x < bmp.Width select (uint)bmp.GetPixel(x, y)];
    }

    [AvaloniaFact]
    public void Editor_previa_com_uma_pessoa_redesenha_o_cartao_na_hora()
    {
        var p = new Person { Nome = "Prévia Redesenhada", CargoFuncao = "Cargo da Prévia" }; Db.Save(p);
        var d = new DesignerView();
        var w = Abrir(d);
        var cartao = Campo<Rendering.BadgeView>(d, "_view");
        var exemplo = Pixels(w, cartao);
        var caixa = Campo<ComboBox>(d, "_personBox");
        // The +1 skips the box's first entry, which is not a person from _people.
        caixa.SelectedIndex = Campo<List<Person>>(d, "_people").FindIndex(x => x.Id == p.Id) + 1;
        // The pixels are compared with no wait, so the card must redraw as soon as the selection
        // changes.
        Assert.NotEqual(exemplo, Pixels(w, cartao));
        caixa.SelectedIndex = 0;
        Assert.Equal(exemplo, Pixels(w, cartao));
        Db.Delete(p.Id);
        w.Close();
    }

    // Com a câmera substituta no ar (stubs/hosts.sh): um clique entre um tique da prévia e o
    // quadro seguinte congela o quadro que está na tela.
    [AvaloniaFact]
    public void Webcam_capturar_sem_quadro_novo_usa_o_quadro_da_tela()
    {
        var dlg = new WebcamDialog(); dlg.Show();
        // Polls for up to 200 × 50 ms = 10 s until the first preview frame arrives.
        for (int i = 0; i < 200 && Campo<Image>(dlg, "_preview").Source is null; i++) Esperar(50);
        // Holding _lock keeps the frame thread from storing a new frame while _latest is cleared.
        // C#'s lock is reentrant, so a click handler on this thread can take it again.
        lock (Campo<object>(dlg, "_lock"))
        {
            typeof(WebcamDialog).GetField("_latest", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(dlg, null);
            Clicar(Botao(dlg, "📷  Capturar"));
        }
        Clicar(Botao(dlg, "✓  Usar esta foto"));
        using var foto = SkiaSharp.SKBitmap.Decode(dlg.Result);
        // The frame shown on screen is 640×480, and the saved photo must keep that size.
        Assert.Equal((640, 480), (foto.Width, foto.Height));
    }
}
