/*
 * Shows a three-column screen for badge records: a searchable person list, an edit form, and a
 * badge preview. Picking a person in the list calls Open, which copies the record into the form.
 * Each keystroke in the form writes back into _cur and redraws the preview. Save, Delete and the
 * import actions write through Db and then call Reload, which re-reads people and templates and
 * rebuilds the filtered list. The shared _loading flag stops change handlers from acting while
 * code fills controls itself. Without it, refilling the form would write stale values back into
 * _cur, and refreshing the list would reopen records.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WCracha.Models;
using WCracha.Rendering;
using WCracha.Services;

namespace WCracha.Views;

public class PeopleView : UserControl
{
    /// <summary>
    /// Every person returned by Db.List. Filter works on this list and never queries the database
    /// again.
    /// </summary>
    private List<Person> _all = [];
    private List<BadgeTemplate> _templates = [];
    /// <summary>
    /// The record the form edits. Field and DateField handlers write into it, and UpdatePreview
    /// draws it.
    /// </summary>
    private Person _cur = new();
    /// <summary>
    /// Set to true around code that fills controls or the list. TextChanged and SelectionChanged
    /// handlers return early while it is set, so filling a control is not treated as an edit.
    /// </summary>
    private bool _loading;
    private readonly TextBox _search = new() { Watermark = "Buscar por nome, CPF, RG, setor, cargo…" };
    private readonly ListBox _list = new();
    private readonly StackPanel _form = new() { Spacing = 2 };
    private readonly BadgeView _preview = new() { Width = 216, Height = 342, Rounded = true };
    private readonly ComboBox _tplBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _count = UiKit.Label(""), _msg = UiKit.Label("");
    /// <summary>
    /// When set, the preview shows the back of the badge. UpdatePreview uses it only if the chosen
    /// template has a back.
    /// </summary>
    private bool _previewBack;
    private TextBox _nome, _pnome, _cargo, _setor, _cpf, _rg, _pai, _mae, _cb, _nasc, _adm, _val;
    private Image _foto;

    public PeopleView()
    {
        // The three columns are the list (330 px), the form (fills the rest) and the preview (280
        // px).
        var root = new Grid { ColumnDefinitions = new("330,*,280"), Background = new SolidColorBrush(UiKit.Surface) };

        var left = new Grid { RowDefinitions = new("Auto,Auto,*,Auto"), Margin = new(16, 16, 8, 16) };
        left.Children.Add(new TextBlock { Text = "Pessoas", FontSize = 22, FontWeight = FontWeight.Bold, Margin = new(0, 0, 0, 10) });
        _search.TextChanged += (_, _) => Filter();
        var searchPanel = new StackPanel { Spacing = 6, Children = { _search } };
        Grid.SetRow(searchPanel, 1);
        left.Children.Add(searchPanel);

        _list.Margin = new(0, 8, 0, 8);
        _list.Background = Brushes.White;
        _list.CornerRadius = new(8);
        _list.ItemTemplate = new FuncDataTemplate<Person>((p, _) => ListItem(p), true);
        // Clearing the selection, or any selection change made while _loading is set, does not
        // open a record.
        _list.SelectionChanged += (_, _) => { if (!_loading && _list.SelectedItem is Person p) Open(p); };
        Grid.SetRow(_list, 2);
        left.Children.Add(_list);

        var bottom = new StackPanel { Spacing = 6 };
        bottom.Children.Add(_count);
        // Clearing the selection first means no list entry stays highlighted while the blank
        // record is edited. A null selection is not a Person, so the handler above does nothing.
        bottom.Children.Add(UiKit.Btn("＋ Nova pessoa", () => { _list.SelectedItem = null; Open(new Person()); _nome?.Focus(); }, null, primary: true));
        bottom.Children.Add(UiKit.Btn("Importar banco do WCracha antigo…", ImportOld,
            "Abre o BancoDeDados.db do sistema em Delphi e copia as pessoas"));
        // The children are [count, new, old-import], so inserting at 2 and then at 3 gives [count,
        // new, spreadsheet import, sample sheet, old-import]. The old-database button therefore
        // ends up last.
        bottom.Children.Insert(2, UiKit.Btn("Importar planilha Excel (.xlsx)…", ImportExcel,
            "Colunas: CODIGO, NOME, PRIMEIRO_NOME, CARGO_FUNCAO, SETOR, DATA_ADMISSAO, " +
            "DATA_NASC, CPF, RG, PAI, MAE, VALIDADE, CODBARRA, IMPRIME (opcional: FOTO com o caminho do arquivo)"));
        bottom.Children.Insert(3, UiKit.Btn("Baixar planilha modelo (.xlsx)…", SaveTemplate,
            "Planilha em branco com as colunas aceitas e uma linha de exemplo"));
        Grid.SetRow(bottom, 3);
        left.Children.Add(bottom);
        root.Children.Add(left);

        var formBorder = new Border
        {
            Background = Brushes.White, CornerRadius = new(12), Margin = new(8, 16), Padding = new(22),
        };
        Grid.SetColumn(formBorder, 1);
        formBorder.Child = new ScrollViewer { Content = _form, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(formBorder);
        BuildForm();

        var right = new StackPanel { Margin = new(8, 16, 16, 16), Spacing = 10 };
        right.Children.Add(new TextBlock { Text = "Pré-visualização", FontSize = 16, FontWeight = FontWeight.SemiBold });
        _tplBox.SelectionChanged += (_, _) => UpdatePreview();
        right.Children.Add(_tplBox);
        right.Children.Add(new Border
        {
            Child = _preview, HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new(10),
            BoxShadow = BoxShadows.Parse("0 6 22 0 #40000000"),
        });
        // The button is created with an empty action, and the toggle is attached through Click
        // below. This lets the handler change the button's own caption.
        var flip = UiKit.Btn("Ver verso", () => { }, "Alterna entre frente e verso");
        flip.Click += (_, _) => { _previewBack = !_previewBack; flip.Content = _previewBack ? "Ver frente" : "Ver verso"; UpdatePreview(); };
        flip.HorizontalAlignment = HorizontalAlignment.Center;
        right.Children.Add(flip);
        Grid.SetColumn(right, 2);
        root.Children.Add(right);

        Content = root;
        // Fills the list and template box at startup. BuildForm must run before this, because
        // Reload can reach Open and UpdatePreview, which use the form's text boxes.
        Reload();
    }

    /// <summary>
    /// Builds one list row: a round avatar and two text lines. The avatar shows the photo if
    /// LoadPhoto returns one, otherwise the upper-cased first letter of the name, or "?" when the
    /// name is empty.
    /// </summary>
    private static Control ListItem(Person p)
    {
        var grid = new Grid { ColumnDefinitions = new("40,*"), Margin = new(2, 3) };
        var avatar = new Border
        {
            Width = 36, Height = 36, CornerRadius = new(18),
            Background = new SolidColorBrush(UiKit.Surface), ClipToBounds = true,
        };
        if (BadgeRenderer.LoadPhoto(p.Foto) is { } bmp)
            avatar.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
        else
            avatar.Child = new TextBlock
            {
                Text = string.IsNullOrEmpty(p.Nome) ? "?" : p.Nome.Substring(0, 1).ToUpperInvariant(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(UiKit.Accent),
            };
        grid.Children.Add(avatar);
        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(p.Nome) ? "(novo)" : p.Nome, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // The sector is added after " · " only when it is not empty, so a row with no sector shows
        // just the role.
        txt.Children.Add(UiKit.Label(p.CargoFuncao + (string.IsNullOrEmpty(p.Setor) ? "" : " · " + p.Setor), 11));
        Grid.SetColumn(txt, 1);
        grid.Children.Add(txt);
        return grid;
    }

    // --- helpers de campo ---
    private TextBox Field(string label, Action<string> set, Func<string> get, out TextBox box, string? watermark = null)
    {
        box = new TextBox { Watermark = watermark };
        var b = box;
        // Each change copies the text into the record and refreshes the preview. Null text is
        // stored as an empty string.
        b.TextChanged += (_, _) => { if (!_loading) { set(b.Text ?? ""); UpdatePreview(); } };
        return b;
    }

    /// <summary>
    /// Builds a date box that stores a date only when the text parses. Empty text stores null.
    /// Unparseable text turns the box pink and leaves the record's previous date unchanged.
    /// </summary>
    private TextBox DateField(Action<DateTime?> set, out TextBox tb)
    {
        tb = new TextBox { Watermark = "dd/mm/aaaa", MaxLength = 10 };
        var t = tb;
        t.TextChanged += (_, _) =>
        {
            if (_loading) return;
            var text = (t.Text ?? "").Trim();
            if (text.Length == 0) { set(null); t.Classes.Remove("error"); t.Background = null; UpdatePreview(); return; }
            // The formats are tried with the invariant culture. "5/3/1990" matches d/M/yyyy and
            // "05031990" matches ddMMyyyy; both give 5 March 1990. "1990-03-05" matches none of
            // them, so the box is marked instead.
            if (DateTime.TryParseExact(text, ["dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            { set(d); t.Background = null; UpdatePreview(); }
            else t.Background = new SolidColorBrush(Color.Parse("#FEE2E2"));
        };
        return tb;
    }

    /// <summary>
    /// A null date becomes an empty string, which DateField reads back as null.
    /// </summary>
    private static string Fmt(DateTime? d) => d?.ToString("dd/MM/yyyy") ?? "";

    private Control Two(string l1, Control c1, string l2, Control c2)
    {
        // The fixed 12 px middle column is the gap between the two labelled fields.
        var g = new Grid { ColumnDefinitions = new("*,12,*") };
        var left = Stack(l1, c1);
        var right = Stack(l2, c2);
        Grid.SetColumn(right, 2);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }

    private static Control Stack(string label, Control c)
    {
        var s = new StackPanel { Spacing = 3, Margin = new(0, 4) };
        s.Children.Add(UiKit.Label(label, 11.5, true));
        s.Children.Add(c);
        return s;
    }

    private void BuildForm()
    {
        _form.Children.Add(new TextBlock { Text = "Dados do crachá", FontSize = 18, FontWeight = FontWeight.Bold, Margin = new(0, 0, 0, 10) });

        // Foto
        _foto = new Image { Stretch = Stretch.UniformToFill };
        var photoFrame = new Border
        {
            Width = 120, Height = 150, CornerRadius = new(10),
            Background = new SolidColorBrush(UiKit.Surface), ClipToBounds = true,
            Child = _foto, BorderBrush = new SolidColorBrush(UiKit.Line), BorderThickness = new(1),
        };
        var btns = UiKit.Btn("Escolher foto…", async () =>
        {
            var f = await UiKit.PickFile(this, "Escolher foto",
                ("Imagens", ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp"]));
            if (f == null) return;
            // The value returned by PrepararFoto becomes the record's Foto. A failure leaves the
            // old photo in place and shows the message.
            try { _cur.Foto = UiKit.PrepararFoto(f); ShowPhoto(); UpdatePreview(); }
            catch (Exception ex) { _msg.Text = "Não foi possível abrir a foto: " + ex.Message; }
        }, null, primary: true);
        var wc = UiKit.Btn("📷  Webcam…", async () =>
        {
            var dlg = new WebcamDialog(0.8);
            // The dialog is shown modally on the owning window, so Result is read only after it
            // closes.
            if (TopLevel.GetTopLevel(this) is Window w) await dlg.ShowDialog(w);
            else dlg.Show();
            if (dlg.Result != null)
            {
                _cur.Foto = dlg.Result; ShowPhoto(); UpdatePreview();
                _msg.Text = "Foto capturada. Clique em Salvar.";
            }
        }, "Tirar a foto com a webcam instalada neste computador");
        var rm = UiKit.Btn("Remover", () => { _cur.Foto = null; ShowPhoto(); UpdatePreview(); });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new(0, 0, 0, 8) };
        row.Children.Add(photoFrame);
        row.Children.Add(new StackPanel
        {
            Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { btns, wc, rm, UiKit.Label("A foto é ajustada ao formato do modelo\n(redonda, retangular…).", 11) },
        });
        _form.Children.Add(row);

        _form.Children.Add(Stack("Nome completo",
            Field("", v => _cur.Nome = v, () => _cur.Nome, out _nome)));
        _form.Children.Add(Two("Primeiro nome (opcional)",
            Field("", v => _cur.PrimeiroNome = v, () => "", out _pnome, "Se vazio, usa a 1ª palavra do nome"),
            "Cód. de barras (opcional)",
            Field("", v => _cur.CodBarra = v, () => "", out _cb, "Se vazio, usa o ID")));
        _form.Children.Add(Two("Cargo / função",
            Field("", v => _cur.CargoFuncao = v, () => "", out _cargo),
            "Setor",
            Field("", v => _cur.Setor = v, () => "", out _setor)));
        _form.Children.Add(Two("CPF",
            Field("", v => _cur.Cpf = v, () => "", out _cpf),
            "RG",
            Field("", v => _cur.Rg = v, () => "", out _rg)));
        _form.Children.Add(Two("Nascimento",
            DateField(d => _cur.DataNasc = d, out _nasc),
            "Admissão",
            DateField(d => _cur.DataAdmissao = d, out _adm)));
        // The empty Border fills the second cell, so the expiry field keeps the same half width as
        // the other fields.
        _form.Children.Add(Two("Validade do crachá",
            DateField(d => _cur.Validade = d, out _val),
            "", new Border()));
        _form.Children.Add(Two("Pai",
            Field("", v => _cur.Pai = v, () => "", out _pai),
            "Mãe",
            Field("", v => _cur.Mae = v, () => "", out _mae)));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 16, 0, 0) };
        actions.Children.Add(UiKit.Btn("Salvar", Save, null, primary: true));
        actions.Children.Add(UiKit.Btn("Excluir", Delete, null, danger: true));
        actions.Children.Add(_msg);
        _form.Children.Add(actions);
    }

    /// <summary>Atualiza a lista (pode ter mudado por importação ou import do banco antigo).</summary>
    public void Reload()
    {
        // If the database read fails, the list is emptied and the error is shown, rather than the
        // exception being thrown.
        try { _all = Db.List(); }
        catch (Exception e) { _all = []; _msg.Text = e.Message; }
        _templates = Storage.LoadTemplates();
        // Keeps the current template choice where possible. A missing selection (-1) becomes 0,
        // and Min clamps it to the new count. Example: index 3 with 2 templates left gives 1; with
        // no templates it gives -1, and UpdatePreview then draws nothing.
        var keep = Math.Max(0, _tplBox.SelectedIndex);
        // Suppresses the template box's SelectionChanged, which would otherwise call UpdatePreview
        // halfway through the reload.
        _loading = true;
        _tplBox.ItemsSource = _templates.Select(t => t.Name).ToList();
        _tplBox.SelectedIndex = Math.Min(keep, _templates.Count - 1);
        _loading = false;
        Filter();
        // When the form holds a blank, unsaved record, selecting the first row fires
        // SelectionChanged with _loading cleared, so that person is opened. Otherwise the current
        // record stays and only the preview is redrawn.
        if (_cur.Id == 0 && _all.Count > 0 && string.IsNullOrEmpty(_cur.Nome)) _list.SelectedIndex = 0;
        else UpdatePreview();
    }

    private void Filter()
    {
        var q = (_search.Text ?? "").Trim();
        // Matches the trimmed query as a case-insensitive substring of the name, CPF, RG, sector,
        // role or the Id as text. For example, "12" matches Id 312 and also any CPF containing
        // "12".
        var filtered = string.IsNullOrEmpty(q)
            ? _all
            : _all.Where(p => new[] { p.Nome, p.Cpf, p.Rg, p.Setor, p.CargoFuncao, p.Id.ToString() }
                .Any(x => (x ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase))).ToList();
        _loading = true;
        // Passes a fresh copy, so the ListBox always receives a new list, even when filtered is
        // _all itself.
        _list.ItemsSource = filtered.ToList();
        // Re-highlights the record being edited if it is still in the filtered list. An unsaved
        // record (Id 0) is never matched. Because _loading is set, this does not reopen it.
        _list.SelectedItem = filtered.FirstOrDefault(p => p.Id == _cur.Id && _cur.Id != 0);
        _loading = false;
        _count.Text = $"{filtered.Count} pessoa(s)";
    }

    private void Open(Person p)
    {
        _cur = p;
        // Without this flag, each assignment below would fire TextChanged and write the
        // half-filled form back into p.
        _loading = true;
        _nome.Text = p.Nome;
        _pnome.Text = p.PrimeiroNome;
        _cargo.Text = p.CargoFuncao;
        _setor.Text = p.Setor;
        _cpf.Text = p.Cpf;
        _rg.Text = p.Rg;
        _pai.Text = p.Pai;
        _mae.Text = p.Mae;
        _cb.Text = p.CodBarra;
        _nasc.Text = Fmt(p.DataNasc);
        _adm.Text = Fmt(p.DataAdmissao);
        _val.Text = Fmt(p.Validade);
        // Clears any pink error marks. DateField only clears them on a change, and changes are
        // ignored while _loading is set.
        _nasc.Background = _adm.Background = _val.Background = null;
        _loading = false;
        // Runs after _loading is cleared, because UpdatePreview returns at once while the flag is
        // set.
        ShowPhoto();
        UpdatePreview();
        _msg.Text = "";
    }

    private void ShowPhoto() =>
        _foto.Source = BadgeRenderer.LoadPhoto(_cur.Foto);

    private void UpdatePreview()
    {
        // Draws nothing when there are no templates or none is selected.
        if (_loading || _templates.Count == 0 || _tplBox.SelectedIndex < 0) return;
        var t = _templates[Math.Min(_tplBox.SelectedIndex, _templates.Count - 1)];
        _preview.Template = t;
        _preview.BackSide = _previewBack && t.HasBack;
        _preview.Width = 216;
        // Keeps the template's proportions at a fixed width. For example, 54 × 86 mm gives 216 ×
        // 86 / 54 = 344 px height.
        _preview.Height = 216 * t.HeightMm / t.WidthMm;
        // A blank new record (no name, Id 0) is passed as null, so only the template itself is
        // drawn.
        _preview.Person = string.IsNullOrWhiteSpace(_cur.Nome) && _cur.Id == 0 ? null : _cur;
        _preview.DesignMode = _cur.Foto == null;
        _preview.InvalidateVisual();
    }

    private void Save()
    {
        // The name is the only required field. Nothing is written without it.
        if (string.IsNullOrWhiteSpace(_cur.Nome))
        {
            _msg.Text = "Informe o nome.";
            _nome?.Focus();
            return;
        }
        try
        {
            Db.Save(_cur);
            _msg.Text = "✓ Salvo";
            // Reload rebuilds _all, so the selection is looked up again among the fresh list items
            // by _cur.Id.
            Reload();
            _list.SelectedItem = _all.FirstOrDefault(p => p.Id == _cur.Id);
        }
        catch (Exception e) { _msg.Text = "Erro ao salvar: " + e.Message; }
    }

    private async void Delete()
    {
        // A record that was never saved (Id 0 or less) is just cleared, without asking and without
        // touching the database.
        if (_cur.Id <= 0) { Open(new Person()); return; }
        if (!await Dialogs.Confirm(this, $"Excluir “{_cur.Nome}”?", "Excluir")) return;
        try { Db.Delete(_cur.Id); }
        catch (Exception e) { _msg.Text = "Erro ao excluir: " + e.Message; return; }
        // _cur is reset before Reload, so Filter does not look for the deleted Id. Reload then
        // opens the first row, so the selection is cleared before the final Open leaves the form
        // blank, as "Nova pessoa" does.
        _cur = new Person();
        Reload();
        _list.SelectedItem = null;
        Open(new Person());
    }

    // ---------- Importação ----------

    private async void SaveTemplate()
    {
        var path = await UiKit.SaveFile(this, "Salvar planilha modelo", "ModeloImportacao", "xlsx", "Planilha Excel");
        if (path == null) return;
        try
        {
            ExcelTemplate.Write(path);
            // The workbook is opened right after it is written. A failure in either step is
            // reported in a dialog instead of the status line.
            Exporter.Open(path);
            _msg.Text = "✓ Planilha modelo salva";
        }
        catch (Exception e)
        {
            await Dialogs.Info(this, "Não foi possível salvar a planilha: " + e.Message);
        }
    }

    private async void ImportExcel()
    {
        var path = await UiKit.PickFile(this, "Selecionar planilha",
            ("Planilha Excel", ["*.xlsx"]));
        if (path == null) return;
        ImportResult res;
        // Read errors stop the import before anything is written.
        try { res = ExcelImport.Read(path); }
        catch (Exception e) { await Dialogs.Info(this, "Não foi possível ler a planilha: " + e.Message); return; }
        if (res.Total == 0)
        {
            // When nothing was read, the warnings are shown, or "Nenhuma pessoa encontrada." if
            // there are none.
            await Dialogs.Info(this, string.Join("\n", res.Warnings.DefaultIfEmpty("Nenhuma pessoa encontrada.")));
            return;
        }
        // Only rows with a positive CODIGO already in the database count as updates. For example,
        // 10 rows with 3 known codes are reported as 7 new and 3 updated.
        var atualiza = res.People.Count(p => p.Id > 0 && Db.Exists(p.Id));
        var msg =
            $"{res.Total} pessoa(s) encontradas: {res.Total - atualiza} nova(s) e {atualiza} já cadastrada(s) (serão atualizadas pelo CODIGO).";
        if (res.Warnings.Count > 0)
            msg += $"\n\nAvisos ({res.Warnings.Count}):\n" + string.Join("\n", res.Warnings.Take(6)) + (res.Warnings.Count > 6 ? "\n…" : "");
        if (!await Dialogs.Confirm(this, msg + "\n\nImportar agora?", "Importar")) return;
        int nova = 0, atualizada = 0;
        try
        {
            foreach (var p in res.People)
            {
                // Upsert returns whether the record already existed, and that splits the final
                // count into new and updated.
                var existia = Db.Upsert(p);
                if (existia) atualizada++; else nova++;
            }
            // If any row throws, this point is not reached, so the list is not refreshed and only
            // the error dialog is shown.
            Reload();
            _msg.Text = $"✓ {nova} nova(s), {atualizada} atualizada(s)";
        }
        catch (Exception e) { await Dialogs.Info(this, "Erro durante a importação: " + e.Message); }
    }

    private async void ImportOld()
    {
        var path = await UiKit.PickFile(this, "Selecionar BancoDeDados.db do WCracha antigo",
            ("Banco SQLite", ["*.db", "*.sqlite", "*.db3"]));
        if (path == null) return;
        try
        {
            // ImportFrom returns the number of people copied, which the status line reports after
            // the list is reloaded.
            var n = Db.ImportFrom(path);
            Reload();
            _msg.Text = $"✓ {n} pessoa(s) importada(s)";
        }
        catch (Exception e) { await Dialogs.Info(this, "Não foi possível importar: " + e.Message); }
    }
}
