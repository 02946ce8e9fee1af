/*
 * Edits ID card templates visually, keeping a list of saved templates, the one being edited (_t)
 * and which side is shown. A BadgeView draws the card and a DesignSurface laid over it handles
 * pointer selection and dragging, both scaled from millimetres to pixels by _zoom. Every edit
 * takes the same path: Touch records the previous JSON snapshot for undo, the model is changed,
 * then Changed re-serializes, repaints and restarts a 900 ms timer that saves the template. The
 * _sync flag is raised whenever code sets control values itself, so their change handlers return
 * early and record nothing. The property panel and layer list are rebuilt from the model whenever
 * the selection, side, template or history changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using WCracha.Models;
using WCracha.Rendering;
using WCracha.Services;

namespace WCracha.Views;

/// <summary>Ateliê visual de modelos de crachá: adicione, mova e edite campos, foto, logotipo, código de barras e formas.</summary>
public class DesignerView : UserControl
{
    /// <summary>
    /// Same order as the items of _templateBox, so a combo index is used directly as an index into
    /// this list.
    /// </summary>
    List<BadgeTemplate> _templates = new();
    /// <summary>
    /// Template being edited; it is null only between deleting one template and loading the next,
    /// which is why most methods return early on null.
    /// </summary>
    BadgeTemplate _t = null!;
    /// <summary>
    /// True while the back side is shown; every read of elements or background goes through
    /// _t.Side(_back).
    /// </summary>
    bool _back;
    /// <summary>
    /// Draws the card; DesignSurface sits on top of it in _stage and receives the pointer input.
    /// </summary>
    readonly BadgeView _view = new() { DesignMode = true, Rounded = true };
    readonly DesignSurface _surface = new();
    readonly Grid _stage = new();
    readonly ComboBox _templateBox = new() { MinWidth = 170 };
    readonly ComboBox _personBox = new() { MinWidth = 170 };
    readonly ListBox _layers = new() { SelectionMode = SelectionMode.Single };
    readonly StackPanel _props = new() { Spacing = 2 };
    readonly TextBlock _status = UiKit.Label("");
    readonly ToggleButton _frontBtn = new() { Content = "Frente", IsChecked = true, MinWidth = 70 };
    readonly ToggleButton _backBtn = new() { Content = "Verso", MinWidth = 70 };
    readonly TextBlock _zoomLabel = UiKit.Label("100%");

    /// <summary>
    /// Each entry is a full JSON snapshot of the template, not a difference, so restoring needs
    /// only one deserialize.
    /// </summary>
    readonly Stack<string> _undo = new(), _redo = new();
    /// <summary>
    /// _currentJson always holds the template's state as of the last change and is what Touch
    /// pushes as the "before" state; _lastKey names the last kind of edit so repeated edits of one
    /// field can share a single undo entry.
    /// </summary>
    string _currentJson = "", _lastKey = "";
    /// <summary>
    /// Used together with _lastKey: the same key within 1200 ms of this time does not push a new
    /// snapshot.
    /// </summary>
    DateTime _lastTouch = DateTime.MinValue;
    /// <summary>
    /// Debounced save: each Changed stops and restarts the timer, so it fires only after 900 ms
    /// without edits.
    /// </summary>
    readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };

    /// <summary>
    /// Numeric fields for the selected element's position and size; RebuildProps recreates or nulls
    /// them and SyncNumbers writes drag and nudge results into them.
    /// </summary>
    NumericUpDown? _nx, _ny, _nw, _nh;
    /// <summary>
    /// Guard flag: while true, selection and value handlers ignore the events that code itself
    /// causes.
    /// </summary>
    bool _sync;
    /// <summary>
    /// Pixels per millimetre on screen; 6.0 is shown as 100%.
    /// </summary>
    double _zoom = 6.0;
    List<Person> _people = new();

    /// <summary>
    /// Wraps an element for the layer list, which shows items through ToString.
    /// </summary>
    sealed record LayerItem(BadgeElement El)
    {
        public override string ToString()
        {
            // Line and any kind without its own icon fall through to the default glyph.
            var icon = El.Kind switch
            {
                ElementKind.Photo => "◉",
                ElementKind.Text => "Aa",
                ElementKind.Image => "▣",
                ElementKind.Barcode => "▥",
                ElementKind.QrCode => "▦",
                ElementKind.Rectangle => "▭",
                ElementKind.Ellipse => "◯",
                _ => "╱"
            };
            // Text elements are listed by their content, with line breaks turned into spaces; when
            // the result is blank the element's Name is used instead.
            var name = El.Kind == ElementKind.Text ? El.Text.Replace("\n", " ") : El.Name;
            // Example: a hidden, locked text element with text "Ana" shows as "Aa  Ana  (oculto)
            // 🔒".
            return $"{icon}  {(string.IsNullOrWhiteSpace(name) ? El.Name : name)}{(El.Visible ? "" : "  (oculto)")}{(El.Locked ? "  🔒" : "")}";
        }
    }

    public DesignerView()
    {
        // Stops first so one burst of edits produces exactly one save, and only when a template is
        // loaded.
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            if (_t is not null) { Storage.Save(_t); _status.Text = "✓ Salvo automaticamente"; }
        };
        // A fresh key per drag never matches _lastKey, so each drag always pushes exactly one
        // snapshot, and the movement events that follow do not push more.
        _surface.Beginning += () =>
        {
            // Agrupa o movimento inteiro em uma única entrada de desfazer.
            Touch("drag" + Guid.NewGuid());
        };
        // During a drag only the numeric fields and the card drawing are refreshed; no snapshot,
        // layer refresh or save is triggered until Committed.
        _surface.Changing += () => { SyncNumbers(); _view.InvalidateVisual(); };
        // End of a drag: the moved state becomes the current snapshot and a save is scheduled.
        _surface.Committed += () => { _currentJson = Ser(); Changed(false); };
        // Keeps the layer list highlight and the property panel in step with a click on the card.
        _surface.SelectionChanged += () => { SelectLayer(); RebuildProps(); };

        _surface.Focusable = true;
        Content = BuildLayout();
        Focusable = true;
        KeyDown += OnKey;
        // Runs after the layout is built because Reload fills the combo boxes and loads a template
        // into the views.
        Reload();
    }

    Control BuildLayout()
    {
        // Toolbar row sized to content, and below it the body with a 236 px left panel, a flexible
        // centre and a 310 px right panel.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Background = new SolidColorBrush(UiKit.Surface);
        root.Children.Add(BuildToolbar());

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("236,*,310") };
        Grid.SetRow(body, 1);
        body.Children.Add(Panel(BuildLeft(), 0));

        // ----- Palco com o cartão -----
        _stage.HorizontalAlignment = HorizontalAlignment.Center;
        _stage.VerticalAlignment = VerticalAlignment.Center;
        _stage.Margin = new Thickness(40);
        // The white rounded card border must stay the first child: ApplyTpl reaches it as
        // Children[0] to set its corner radius, and the surface added last ends up on top to take
        // the clicks.
        _stage.Children.Add(new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(14),
            BoxShadow = new BoxShadows(new BoxShadow { Blur = 28, OffsetY = 8, Color = Color.Parse("#40000000") })
        });
        _stage.Children.Add(_view);
        _stage.Children.Add(_surface);
        var scroll = new ScrollViewer
        {
            Content = _stage, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        // With Ctrl held each wheel notch zooms one step in the wheel's direction and the event is
        // marked handled so the view does not also scroll; without Ctrl normal scrolling applies.
        scroll.PointerWheelChanged += (_, e) =>
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                Zoom(e.Delta.Y > 0 ? 1 : -1);
                e.Handled = true;
            }
        };
        Grid.SetColumn(scroll, 1);
        body.Children.Add(scroll);

        // ----- Painel direito, rolável para nunca cortar conteúdo -----
        var propsScroll = new ScrollViewer { Content = _props, Padding = new Thickness(14), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var right = Panel(propsScroll, 2);
        body.Children.Add(right);

        root.Children.Add(body);
        return root;
    }

    /// <summary>
    /// The divider line goes on the side facing the centre: the right edge for the left panel
    /// (column 0), the left edge otherwise.
    /// </summary>
    static Border Panel(Control c, int col)
    {
        var b = new Border
        {
            Child = c, Background = Brushes.White, BorderBrush = new SolidColorBrush(UiKit.Line),
            BorderThickness = col == 0 ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0)
        };
        Grid.SetColumn(b, col);
        return b;
    }

    Control BuildToolbar()
    {
        var bar = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(UiKit.Line), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 8) };
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        p.Children.Add(UiKit.Label("Modelo", 12, true));
        // Loads the template at the chosen index unless the change came from code under _sync or
        // the selection was cleared (index -1).
        _templateBox.SelectionChanged += (_, _) => { if (!_sync && _templateBox.SelectedIndex >= 0) LoadTemplate(_templates[_templateBox.SelectedIndex]); };
        p.Children.Add(_templateBox);
        p.Children.Add(UiKit.Btn("＋", NewTemplate, "Novo modelo em branco"));
        p.Children.Add(UiKit.Btn("Duplicar", DuplicateTemplate));
        p.Children.Add(UiKit.Btn("Excluir", DeleteTemplate, null, false, true));
        p.Children.Add(Sep());

        _frontBtn.Click += (_, _) => SetSide(false);
        _backBtn.Click += (_, _) => SetSide(true);
        p.Children.Add(_frontBtn);
        p.Children.Add(_backBtn);
        p.Children.Add(Sep());

        p.Children.Add(UiKit.Btn("↶", Undo, "Desfazer (Ctrl+Z)"));
        p.Children.Add(UiKit.Btn("↷", Redo, "Refazer (Ctrl+Y)"));
        p.Children.Add(Sep());
        p.Children.Add(UiKit.Btn("−", () => Zoom(-1), "Diminuir zoom (Ctrl + roda do mouse)"));
        p.Children.Add(_zoomLabel);
        p.Children.Add(UiKit.Btn("+", () => Zoom(1), "Aumentar zoom"));
        p.Children.Add(Sep());

        p.Children.Add(UiKit.Label("Prévia com", 12));
        // Entry 0 is the sample data option, so index n maps to _people[n-1]; index 0 or an index
        // past the list sets Person to null and the view shows sample data.
        _personBox.SelectionChanged += (_, _) =>
        {
            if (_sync) return;
            _view.Person = _personBox.SelectedIndex > 0 && _personBox.SelectedIndex - 1 < _people.Count
                ? _people[_personBox.SelectedIndex - 1] : null;
        };
        p.Children.Add(_personBox);

        p.Children.Add(_status);
        bar.Child = new ScrollViewer { Content = p, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return bar;
    }

    static Control Sep() => new Border { Width = 1, Height = 24, Background = new SolidColorBrush(UiKit.Line), Margin = new Thickness(4, 0) };

    Control BuildLeft()
    {
        var p = new StackPanel { Margin = new Thickness(14), Spacing = 6 };
        p.Children.Add(UiKit.Section("Adicionar elemento",
            AddBtn("Aa  Texto", ElementKind.Text),
            AddBtn("◉  Foto da pessoa", ElementKind.Photo),
            AddBtn("▣  Logotipo / imagem", ElementKind.Image),
            AddBtn("▥  Código de barras", ElementKind.Barcode),
            AddBtn("▦  QR Code", ElementKind.QrCode),
            AddBtn("▭  Retângulo", ElementKind.Rectangle),
            AddBtn("◯  Elipse", ElementKind.Ellipse),
            AddBtn("╱  Linha", ElementKind.Line)));

        var lstActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        lstActions.Children.Add(UiKit.Btn("▲", () => MoveLayer(1), "Trazer para frente"));
        lstActions.Children.Add(UiKit.Btn("▼", () => MoveLayer(-1), "Enviar para trás"));
        lstActions.Children.Add(UiKit.Btn("⧉", DuplicateElement, "Duplicar (Ctrl+D)"));
        lstActions.Children.Add(UiKit.Btn("🗑", DeleteElement, "Excluir (Del)", false, true));

        _layers.MinHeight = 160; _layers.MaxHeight = 330;
        // Selecting a row selects its element on the card; when code sets the row under _sync
        // nothing is forwarded, which avoids a loop with SelectLayer.
        _layers.SelectionChanged += (_, _) =>
        {
            if (_sync) return;
            if (_layers.SelectedItem is LayerItem li) _surface.Select(li.El);
        };
        p.Children.Add(UiKit.Section("Camadas", _layers, lstActions));
        p.Children.Add(UiKit.Label("Dica: setas movem 0,5 mm (Shift = 2 mm). Alt desliga o ímã das guias.", 11));
        ((TextBlock)p.Children[^1]).TextWrapping = TextWrapping.Wrap;
        return new ScrollViewer { Content = p, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    Button AddBtn(string text, ElementKind kind)
    {
        // Each button adds a new element of its kind to the side being shown.
        var b = UiKit.Btn(text, () => AddElement(kind));
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        return b;
    }

    // ===================== Templates =====================

    public void SelectIndex(int i)
    {
        // The index counts in the side's element list order, bottom to top, not in the reversed
        // layer list; indices past the end are ignored.
        if (_t is not null && i < _t.Side(_back).Elements.Count)
            _surface.Select(_t.Side(_back).Elements[i]);
    }

    public void Reload()
    {
        // Reads templates and people again; if reading people throws, the preview simply offers
        // only the sample data entry.
        _templates = Storage.LoadTemplates();
        try { _people = Db.List(); } catch { _people = new(); }
        // Resetting ItemsSource can raise SelectionChanged, so _sync stops that from loading a
        // template or changing the preview person.
        _sync = true;
        _templateBox.ItemsSource = _templates.Select(t => t.Name).ToList();
        var opts = new List<string> { "(Dados de exemplo)" };
        // At most the first 500 people are offered in the preview list.
        opts.AddRange(_people.Take(500).Select(p => p.Nome));
        _personBox.ItemsSource = opts;
        _personBox.SelectedIndex = 0;
        // The handler is suppressed, so the card is set to the sample data here along with the box.
        _view.Person = null;
        _sync = false;
        // With no templates a blank one is created; otherwise the current template is kept if a
        // template with the same FilePath still exists, else the first one is loaded.
        if (_templates.Count == 0) NewTemplate();
        else LoadTemplate(_t is not null ? _templates.FirstOrDefault(x => x.FilePath == _t.FilePath) ?? _templates[0] : _templates[0]);
    }

    /// <summary>
    /// Serializes the whole current template; used for undo snapshots and change tracking.
    /// </summary>
    string Ser() => JsonSerializer.Serialize(_t, Json.Options);

    void LoadTemplate(BadgeTemplate t)
    {
        // A save still pending for the previous template is done now, because the timer callback
        // saves whatever _t is when it fires and would otherwise miss those edits.
        if (_t is not null && !ReferenceEquals(_t, t) && _saveTimer.IsEnabled)
        {
            _saveTimer.Stop();
            Storage.Save(_t);
        }
        _t = t;
        // Undo history belongs to one template and is discarded on switch.
        _undo.Clear(); _redo.Clear();
        // Baseline snapshot that the first edit's Touch will push.
        _currentJson = Ser();
        // The index is set under _sync so the combo's SelectionChanged does not call LoadTemplate
        // again.
        _sync = true;
        _templateBox.SelectedIndex = _templates.IndexOf(t);
        _sync = false;
        // A template without a back forces the front; rebuild is skipped because the steps below
        // rebuild everything.
        if (_back && !t.HasBack) SetSide(false, rebuild: false);
        _surface.Select(null);
        ApplyTpl();
        RefreshLayers();
        RebuildProps();
        _status.Text = "";
    }

    /// <summary>Aplica o modelo atual no cartão e na prévia, ajustando o tamanho exibido ao zoom.</summary>
    void ApplyTpl()
    {
        if (_t is null) return;
        _view.Template = _t; _view.BackSide = _back;
        _surface.Template = _t; _surface.BackSide = _back;
        // On-screen size is millimetres times zoom, for example 54 mm at zoom 6 gives 324 px;
        // view, surface and stage share the same size so the surface lies exactly on the card.
        _view.Width = _surface.Width = _t.WidthMm * _zoom;
        _view.Height = _surface.Height = _t.HeightMm * _zoom;
        _stage.Width = _view.Width; _stage.Height = _view.Height;
        _surface.Scale = _zoom;
        // Zoom 6.0 shows 100%, 7.5 shows 125%, 3.0 shows 50%.
        _zoomLabel.Text = $"{_zoom / 6.0 * 100:0}%";
        // The back toggle is only usable when the template has a back.
        _backBtn.IsEnabled = _t.HasBack;
        _view.InvalidateVisual();
        _surface.InvalidateVisual();
        ((Border)_stage.Children[0]).CornerRadius = new CornerRadius(_t.CornerMm * _zoom);
    }

    void SetSide(bool back, bool rebuild = true)
    {
        // A toggle click already flipped its check state, so a refused switch to a missing back
        // puts both toggles back on the front.
        if (back && _t is { HasBack: false })
        {
            _backBtn.IsChecked = false;
            _frontBtn.IsChecked = true;
            return;
        }
        _back = back;
        _frontBtn.IsChecked = !back;
        _backBtn.IsChecked = back;
        // Callers that rebuild afterwards pass false to avoid doing the work twice.
        if (!rebuild) return;
        // Selection is cleared because the selected element belongs to the other side.
        _surface.Select(null);
        ApplyTpl();
        RefreshLayers();
        RebuildProps();
    }

    void Zoom(int dir)
    {
        // Each step changes zoom by 0.75 px/mm within 3 to 14, which shows as 50% to 233%; for
        // example 6.0 plus one step gives 6.75, shown as 113%.
        _zoom = Math.Clamp(_zoom + dir * 0.75, 3.0, 14.0);
        ApplyTpl();
    }

    // ===================== Desfazer =====================

    void Touch(string key)
    {
        // Records nothing when no template is loaded, so the history can never hold a snapshot of
        // null.
        if (_t is null) return;
        // A snapshot is pushed only when the kind of edit changes or more than 1200 ms passed
        // since the last edit, so typing in one field or holding an arrow key becomes one undo
        // step.
        if (key != _lastKey || (DateTime.Now - _lastTouch).TotalMilliseconds > 1200)
        {
            _undo.Push(_currentJson);
            // Any new edit starts a new branch of history, so redo entries no longer apply.
            _redo.Clear();
            // Caps history at 100: the reversed stack lists the oldest first, Skip(1) drops that
            // oldest one, and pushing in that order puts the newest back on top; 101 entries
            // become 100.
            if (_undo.Count > 100)
            {
                var arr = _undo.Reverse().Skip(1).ToArray();
                _undo.Clear();
                foreach (var x in arr) _undo.Push(x);
            }
        }
        _lastKey = key; _lastTouch = DateTime.Now;
    }

    /// <summary>
    /// structure is true when the layer list text or order may change and must be rebuilt.
    /// </summary>
    void Changed(bool structure)
    {
        if (_t is null) return;
        // Keeps _currentJson in step so the next Touch pushes exactly this state.
        _currentJson = Ser();
        _view.InvalidateVisual();
        _surface.InvalidateVisual();
        if (structure) RefreshLayers();
        _status.Text = "Alterado…";
        // Stop then Start restarts the 900 ms wait, so a burst of edits results in one save.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Undo and redo are the same move with the stacks swapped.
    /// </summary>
    void Undo() => Restore(_undo, _redo);
    void Redo() => Restore(_redo, _undo);

    void Restore(Stack<string> from, Stack<string> to)
    {
        if (_t is null || from.Count == 0) return;
        // The current state goes onto the opposite stack first so the step can be reversed again.
        to.Push(_currentJson);
        var snap = from.Pop();
        var r = JsonSerializer.Deserialize<BadgeTemplate>(snap, Json.Options)!;
        // preserva identidade do objeto (referência) para os outros pontos do app
        var path = _t.FilePath;
        // Fields are copied into the existing object instead of replacing it, so _templates and
        // the views keep pointing at the same template; FilePath is kept so saving still goes to
        // this template's file.
        _t.Name = r.Name; _t.WidthMm = r.WidthMm; _t.HeightMm = r.HeightMm;
        _t.CornerMm = r.CornerMm; _t.Front = r.Front; _t.Back = r.Back; _t.HasBack = r.HasBack;
        _t.FilePath = path;
        _currentJson = snap;
        // Cleared so the next edit always pushes a fresh snapshot instead of joining the state
        // before the restore.
        _lastKey = "";
        // Deserialized elements are new objects, so the selection is found again by Id; if the
        // element no longer exists nothing is selected.
        var selId = _surface.Selected?.Id;
        _surface.Select(null);
        ApplyTpl();
        RefreshLayers();
        _surface.Select(_t.Side(_back).Elements.FirstOrDefault(x => x.Id == selId));
        RebuildProps();
        // Schedules a save so the restored state is also written out.
        Changed(false);
    }

    // ===================== Ações de modelo =====================

    void NewTemplate()
    {
        // The new template gets a name not used by any other, for example "Novo modelo 2", and is
        // saved before being added and loaded.
        var t = new BadgeTemplate { Name = UniqueName("Novo modelo") };
        Storage.Save(t);
        _templates.Add(t);
        RefreshTemplateList(t);
    }

    void DuplicateTemplate()
    {
        if (_t is null) return;
        var c = _t.Clone();
        // The copy must not carry the source's path, since FilePath is what Reload and Restore use
        // to tell templates apart.
        c.FilePath = "";
        // Example: copying "Visitante" gives "Visitante (cópia)", or "Visitante (cópia) 2" if that
        // name is taken.
        c.Name = UniqueName(_t.Name + " (cópia)");
        Storage.Save(c);
        _templates.Add(c);
        RefreshTemplateList(c);
    }

    /// <summary>
    /// async void because it awaits the confirmation dialog; returning false from it cancels the
    /// whole action.
    /// </summary>
    async void DeleteTemplate()
    {
        if (_t is null) return;
        if (!await Dialogs.Confirm(this, $"Excluir o modelo “{_t.Name}”? Esta ação não pode ser desfeita.", "Excluir", "Cancelar"))
            return;
        // Stopped so a pending save cannot fire after the template is deleted.
        _saveTimer.Stop();
        Storage.Delete(_t);
        _templates.Remove(_t);
        // Cleared before loading the next template so LoadTemplate does not try to save the
        // deleted one.
        _t = null!;
        // There is always at least one template: deleting the last one creates a blank one.
        if (_templates.Count == 0) NewTemplate();
        else RefreshTemplateList(_templates[0]);
    }

    void RefreshTemplateList(BadgeTemplate select)
    {
        _sync = true;
        // The name list is rebuilt under _sync so the combo does not load a template by itself;
        // LoadTemplate then selects the right entry.
        _templateBox.ItemsSource = _templates.Select(t => t.Name).ToList();
        _sync = false;
        LoadTemplate(select);
    }

    string UniqueName(string baseName)
    {
        // Adds " 2", " 3" and so on to the base name until no template has that name.
        var n = baseName; int k = 2;
        while (_templates.Any(t => t.Name == n)) n = $"{baseName} {k++}";
        return n;
    }

    // ===================== Ações de elemento =====================

    void AddElement(ElementKind kind)
    {
        if (_t is null) return;
        // The snapshot is taken before the element is added, so undo removes it again.
        Touch("add");
        var el = new BadgeElement { Kind = kind };
        // Horizontal centre of the card; defaults use X = cx − W/2 to centre an element, for
        // example a 26 mm photo on a 54 mm card gets X = 27 − 13 = 14.
        var cx = _t.WidthMm / 2;
        switch (kind)
        {
            case ElementKind.Text:
                el.Name = "Texto"; el.Text = "{NOME}"; el.W = _t.WidthMm - 8; el.H = 8; el.X = 4; el.Y = _t.HeightMm / 2;
                el.FontSize = 11; el.Bold = true; el.Align = TextAlign.Center; break;
            case ElementKind.Photo:
                el.Name = "Foto"; el.W = 26; el.H = 32; el.X = cx - 13; el.Y = 22;
                el.Fill = "#E6E9EF"; el.Stroke = "#FFFFFF"; el.StrokeWidth = 1; el.Shape = PhotoShape.Rounded; break;
            case ElementKind.Image:
                el.Name = "Imagem"; el.W = 20; el.H = 16; el.X = cx - 10; el.Y = 4; break;
            case ElementKind.Barcode:
                el.Name = "Código de barras"; el.Text = "{CODBARRA}"; el.W = 36; el.H = 8; el.X = cx - 18; el.Y = _t.HeightMm - 12; break;
            case ElementKind.QrCode:
                el.Name = "QR Code"; el.Text = "{ID}"; el.W = 22; el.H = 22; el.X = cx - 11; el.Y = _t.HeightMm - 28; break;
            case ElementKind.Rectangle:
                el.Name = "Retângulo"; el.W = _t.WidthMm; el.H = 12; el.X = 0; el.Y = 0;
                el.Fill = "#1F4E8C"; el.CornerRadius = 0; break;
            case ElementKind.Ellipse:
                el.Name = "Elipse"; el.W = 20; el.H = 20; el.X = cx - 10; el.Y = 10; el.Fill = "#2563EB"; break;
            case ElementKind.Line:
                el.Name = "Linha"; el.W = _t.WidthMm - 12; el.H = 0.1; el.X = 6; el.Y = _t.HeightMm / 2;
                el.Stroke = "#1F2937"; el.StrokeWidth = 0.4; break;
        }
        // Appended to the end of the list, which RefreshLayers shows as the first row.
        _t.Side(_back).Elements.Add(el);
        Changed(true);
        _surface.Select(el);
        // A new image element opens the gallery at once so an image can be chosen right away.
        if (kind == ElementKind.Image) UiKit.ShowImageGallery(_stage, name => PickImageFor(el, name), false);
    }

    void PickImageFor(BadgeElement e, string name)
    {
        Touch("img");
        e.Image = name;
        // An empty choice restores the default name; otherwise the file name without extension
        // becomes the element's name.
        e.Name = name == "" ? "Imagem" : Path.GetFileNameWithoutExtension(name);
        // The cache is cleared before loading so the chosen file is read again.
        BadgeRenderer.ClearImageCache();
        var bmp = BadgeRenderer.LoadImage(name);
        // Height follows the image's aspect ratio at the current width, rounded to 0.1 mm; for
        // example W = 20 mm and a 400×200 image give H = 10 mm.
        if (bmp is not null && bmp.PixelSize.Height > 0)
        {
            var aspect = (double)bmp.PixelSize.Width / bmp.PixelSize.Height;
            e.H = Math.Round(e.W / aspect, 1);
        }
        Changed(true);
        RebuildProps();
    }

    void DeleteElement()
    {
        var e = _surface.Selected;
        if (e is null || _t is null) return;
        Touch("del");
        // Undo can bring the element back because Touch stored the state before removal.
        _t.Side(_back).Elements.Remove(e);
        _surface.Select(null);
        Changed(true);
        RebuildProps();
    }

    void DuplicateElement()
    {
        var e = _surface.Selected;
        if (e is null || _t is null) return;
        Touch("dup");
        var c = e.Clone();
        // A new 8 character Id so Id-based lookups, such as reselection after undo, tell the copy
        // from the original.
        c.Id = Guid.NewGuid().ToString("N")[..8];
        // The copy is moved 3 mm right and down so it does not cover the original exactly.
        c.X += 3; c.Y += 3;
        c.Name = e.Name;
        _t.Side(_back).Elements.Add(c);
        Changed(true);
        _surface.Select(c);
    }

    /// <summary>
    /// dir = +1 moves the element one place toward the end of the list, which the toolbar labels as
    /// bringing it forward; −1 moves it back.
    /// </summary>
    void MoveLayer(int dir)
    {
        var e = _surface.Selected;
        if (e is null || _t is null) return;
        var list = _t.Side(_back).Elements;
        var i = list.IndexOf(e);
        var j = i + dir;
        // At either end nothing happens and, because Touch comes after this check, no empty undo
        // step is recorded.
        if (i < 0 || j < 0 || j >= list.Count) return;
        Touch("layer");
        list.RemoveAt(i);
        list.Insert(j, e);
        Changed(true);
    }

    void OnKey(object? s, KeyEventArgs e)
    {
        // Keys typed into text and numeric fields are left to those fields, so Delete and arrows
        // edit the text instead of the card.
        if (e.Source is TextBox || e.Source is NumericUpDown) return;
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var el = _surface.Selected;
        // Arrow keys move 0.5 mm, or 2 mm with Shift.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 2.0 : 0.5;
        switch (e.Key)
        {
            case Key.Delete: DeleteElement(); break;
            case Key.Z when ctrl: Undo(); break;
            case Key.Y when ctrl: Redo(); break;
            case Key.D when ctrl: DuplicateElement(); break;
            case Key.Left when el is not null: Nudge(el, -step, 0); break;
            case Key.Right when el is not null: Nudge(el, step, 0); break;
            case Key.Up when el is not null: Nudge(el, 0, -step); break;
            case Key.Down when el is not null: Nudge(el, 0, step); break;
            // Keys not handled here are not marked handled, so other controls still get them.
            default: return;
        }
        e.Handled = true;
    }

    void Nudge(BadgeElement e, double dx, double dy)
    {
        // Locked elements ignore arrow keys.
        if (e.Locked) return;
        Touch("nudge");
        // Rounded to two decimals so repeated nudges keep clean values such as 14.5 rather than
        // drifting.
        e.X = Math.Round(e.X + dx, 2);
        e.Y = Math.Round(e.Y + dy, 2);
        SyncNumbers();
        Changed(false);
    }

    // ===================== Camadas / campos =====================

    void RefreshLayers()
    {
        if (_t is null) return;
        _sync = true;
        // Reversed so the top element in drawing order is the first row; new LayerItems are made
        // each time, so the selected row is found by element reference.
        var items = _t.Side(_back).Elements.AsEnumerable().Reverse().Select(e => new LayerItem(e)).ToList();
        _layers.ItemsSource = items;
        _layers.SelectedItem = items.FirstOrDefault(i => i.El == _surface.Selected);
        _sync = false;
    }

    void SelectLayer()
    {
        _sync = true;
        // Only the highlight moves; _sync keeps the list's SelectionChanged from selecting the
        // element again.
        _layers.SelectedItem = (_layers.ItemsSource as IEnumerable<LayerItem>)?.FirstOrDefault(i => i.El == _surface.Selected);
        _sync = false;
    }

    void SyncNumbers()
    {
        var e = _surface.Selected;
        if (e is null) return;
        // Values are written under _sync so the fields' change callbacks do not record them as new
        // edits.
        _sync = true;
        if (_nx is not null) _nx.Value = (decimal)e.X;
        if (_ny is not null) _ny.Value = (decimal)e.Y;
        if (_nw is not null) _nw.Value = (decimal)e.W;
        if (_nh is not null) _nh.Value = (decimal)e.H;
        _sync = false;
    }

    /// <summary>
    /// Central path for property edits: ignored under _sync, otherwise snapshot, apply, then
    /// repaint and schedule a save. Keys built from field and element Id make repeated edits of one
    /// field join one undo step while edits of different fields stay separate.
    /// </summary>
    void Edit(string key, Action apply, bool structure = false)
    {
        if (_sync) return;
        // Touch empilha _currentJson (o estado antes da edição), então pode vir depois de apply;
        // controles recém-criados avisam a mudança depois de montados, sem mudar nada, e esses
        // avisos não viram passos de desfazer.
        apply();
        if (Ser() == _currentJson) return;
        Touch(key);
        Changed(structure);
    }

    void RebuildProps()
    {
        // The old controls are thrown away, so the numeric field references are cleared before new
        // ones may be made.
        _props.Children.Clear();
        _nx = _ny = _nw = _nh = null;
        var e = _surface.Selected;
        if (_t is null) return;
        // With nothing selected the panel shows the card's own settings.
        if (e is null) { BuildCardProps(); return; }

        _props.Children.Add(new TextBlock
        {
            Text = KindTitle(e.Kind),
            FontSize = 16, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(UiKit.Ink), Margin = new Thickness(0, 0, 0, 6)
        });
        // structure is true because the name appears in the layer list.
        _props.Children.Add(UiKit.Section("Nome na lista", UiKit.Text(e.Name, v => Edit("name" + e.Id, () => e.Name = v, true))));
        // Position allows −50 to 200 mm so elements can extend past the card edges; width and
        // height have small positive minimums instead.
        _nx = UiKit.Num(e.X, -50, 200, 0.5, v => Edit("x" + e.Id, () => e.X = v), "0.0");
        _ny = UiKit.Num(e.Y, -50, 200, 0.5, v => Edit("y" + e.Id, () => e.Y = v), "0.0");
        _nw = UiKit.Num(e.W, 0.5, 200, 0.5, v => Edit("w" + e.Id, () => e.W = v), "0.0");
        _nh = UiKit.Num(e.H, 0.1, 200, 0.5, v => Edit("h" + e.Id, () => e.H = v), "0.0");
        var lockBox = new CheckBox { Content = "Bloquear posição", IsChecked = e.Locked };
        // Lock and visibility are shown as markers in the layer list, so these edits rebuild it.
        lockBox.IsCheckedChanged += (_, _) => Edit("lock", () => e.Locked = lockBox.IsChecked == true, true);
        var visBox = new CheckBox { Content = "Visível", IsChecked = e.Visible };
        visBox.IsCheckedChanged += (_, _) => Edit("vis", () => e.Visible = visBox.IsChecked == true, true);
        // Opacity is shown as a percentage but stored from 0 to 1; entering 50 stores 0.5.
        _props.Children.Add(UiKit.Section("Posição e tamanho (mm)",
            UiKit.Row("Esquerda (X)", _nx), UiKit.Row("Topo (Y)", _ny),
            UiKit.Row("Largura", _nw), UiKit.Row("Altura", _nh),
            UiKit.Row("Rotação (°)", UiKit.Num(e.Rotation, -360, 360, 5, v => Edit("rot" + e.Id, () => e.Rotation = v), "0")),
            UiKit.Row("Opacidade %", UiKit.Num(e.Opacity * 100, 0, 100, 5, v => Edit("op" + e.Id, () => e.Opacity = v / 100), "0")),
            lockBox, visBox));

        _props.Children.Add(CenterButtons(e));

        switch (e.Kind)
        {
            case ElementKind.Text: BuildTextProps(e); break;
            case ElementKind.Photo: BuildPhotoProps(e); break;
            case ElementKind.Image: BuildImageProps(e); break;
            case ElementKind.Barcode: case ElementKind.QrCode: BuildCodeProps(e); break;
            case ElementKind.Rectangle: case ElementKind.Ellipse: BuildShapeProps(e); break;
            case ElementKind.Line:
                _props.Children.Add(UiKit.Section("Linha",
                    UiKit.Row("Cor", UiKit.ColorField(e.Stroke, v => Edit("stroke" + e.Id, () => e.Stroke = v))),
                    UiKit.Row("Espessura mm", UiKit.Num(e.StrokeWidth, 0.1, 10, 0.1, v => Edit("sw" + e.Id, () => e.StrokeWidth = v), "0.0"))));
                break;
        }
    }

    static string KindTitle(ElementKind k) => k switch
    {
        ElementKind.Text => "Texto", ElementKind.Photo => "Foto da pessoa", ElementKind.Image => "Logotipo / imagem",
        ElementKind.Barcode => "Código de barras", ElementKind.QrCode => "QR Code",
        ElementKind.Rectangle => "Retângulo", ElementKind.Ellipse => "Elipse", _ => "Linha"
    };

    /// <summary>Botões para centralizar o elemento no cartão ou fazê-lo ocupar toda a largura.</summary>
    Control CenterButtons(BadgeElement e)
    {
        // Horizontal centring sets X = (card width − element width) / 2, for example (54 − 26) / 2
        // = 14 mm; vertical centring does the same with heights.
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 12) };
        p.Children.Add(UiKit.Btn("Centralizar ↔", () => Edit("ctr", () => e.X = Math.Round((_t!.WidthMm - e.W) / 2, 2)), "Centraliza na horizontal"));
        p.Children.Add(UiKit.Btn("Centralizar ↕", () => Edit("ctr", () => e.Y = Math.Round((_t!.HeightMm - e.H) / 2, 2)), "Centraliza na vertical"));
        p.Children.Add(UiKit.Btn("Largura total", () => Edit("full", () => { e.X = 0; e.W = _t!.WidthMm; }), "Ocupa toda a largura do cartão"));
        var wrap = new WrapPanel();
        // The buttons are moved into a WrapPanel with their own margins so they wrap in the narrow
        // panel; the list is copied first because children are removed while looping.
        foreach (var c in p.Children.ToList()) { p.Children.Remove(c); c.Margin = new Thickness(0, 0, 6, 6); wrap.Children.Add(c); }
        // These buttons change X, Y or W outside the numeric fields, so the fields are refreshed
        // after each click.
        foreach (var b in wrap.Children.OfType<Button>()) b.Click += (_, _) => SyncNumbers();
        return wrap;
    }

    void BuildTextProps(BadgeElement e)
    {
        // structure is true because a text element's layer row shows its text.
        var text = UiKit.Text(e.Text, v => Edit("txt" + e.Id, () => e.Text = v, true), multiline: true);
        // inserir campo no texto
        var insert = new ComboBox
        {
            ItemsSource = Person.Campos.Select(c => "{" + c + "}").ToList(),
            PlaceholderText = "Inserir campo da pessoa…", HorizontalAlignment = HorizontalAlignment.Stretch
        };
        insert.SelectionChanged += (_, _) =>
        {
            // The chosen field placeholder is appended to the end of the text, and the selection
            // is reset so the same field can be picked again.
            if (insert.SelectedItem is string s) { text.Text = text.Text + s; insert.SelectedIndex = -1; }
        };
        // A font not installed on this system is still put first in the list so the combo can show
        // the element's current font.
        var fonts = Avalonia.Media.FontManager.Current.SystemFonts.Select(f => f.Name).Distinct().OrderBy(n => n).ToList();
        if (!fonts.Contains(e.FontFamily)) fonts.Insert(0, e.FontFamily);
        var fontBox = new ComboBox { ItemsSource = fonts, SelectedItem = e.FontFamily, HorizontalAlignment = HorizontalAlignment.Stretch };
        fontBox.SelectionChanged += (_, _) => { if (fontBox.SelectedItem is string f) Edit("font", () => e.FontFamily = f); };
        var bold = new CheckBox { Content = "Negrito", IsChecked = e.Bold };
        bold.IsCheckedChanged += (_, _) => Edit("bold", () => e.Bold = bold.IsChecked == true);
        var italic = new CheckBox { Content = "Itálico", IsChecked = e.Italic };
        italic.IsCheckedChanged += (_, _) => Edit("italic", () => e.Italic = italic.IsChecked == true);
        var align = new ComboBox { ItemsSource = new[] { "Esquerda", "Centro", "Direita" }, SelectedIndex = (int)e.Align, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Math.Max turns a cleared selection (−1) into the first alignment instead of an invalid
        // value.
        align.SelectionChanged += (_, _) => Edit("align", () => e.Align = (TextAlign)Math.Max(0, align.SelectedIndex));
        var shrink = new CheckBox { Content = "Reduzir a fonte para caber", IsChecked = e.AutoShrink };
        shrink.IsCheckedChanged += (_, _) => Edit("shrink", () => e.AutoShrink = shrink.IsChecked == true);

        _props.Children.Add(UiKit.Section("Texto", text, insert,
            UiKit.Row("Fonte", fontBox),
            UiKit.Row("Tamanho (pt)", UiKit.Num(e.FontSize, 3, 120, 0.5, v => Edit("fs" + e.Id, () => e.FontSize = v), "0.0")),
            UiKit.Row("Cor", UiKit.ColorField(e.Color, v => Edit("col" + e.Id, () => e.Color = v))),
            UiKit.Row("Alinhamento", align),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { bold, italic } },
            shrink));
    }

    void BuildPhotoProps(BadgeElement e)
    {
        var shape = new ComboBox
        {
            ItemsSource = new[] { "Retangular", "Cantos arredondados", "Redonda" },
            SelectedIndex = (int)e.Shape,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        shape.SelectionChanged += (_, _) => Edit("shape", () =>
        {
            // Same index mapping as alignment: −1 becomes the first shape.
            e.Shape = (PhotoShape)Math.Max(0, shape.SelectedIndex);
            // A circle is made square using the smaller side, for example 26×32 mm becomes 26×26
            // mm.
            if (e.Shape == PhotoShape.Circle)
            {
                // quadrado perfeito para o recorte circular não distorcer
                var d = Math.Min(e.W, e.H);
                e.W = e.H = d;
            }
        });
        // Registered after the edit handler so the numeric fields show the squared size once it is
        // set.
        shape.SelectionChanged += (_, _) => SyncNumbers();

        _props.Children.Add(UiKit.Section("Foto",
            UiKit.Row("Formato", shape),
            UiKit.Row("Arredondar mm", UiKit.Num(e.CornerRadius, 0, 30, 0.5, v => Edit("cr" + e.Id, () => e.CornerRadius = v), "0.0")),
            UiKit.Row("Fundo (sem foto)", UiKit.ColorField(e.Fill, v => Edit("fill" + e.Id, () => e.Fill = v))),
            UiKit.Row("Cor da borda", UiKit.ColorField(e.Stroke, v => Edit("stroke" + e.Id, () => e.Stroke = v))),
            UiKit.Row("Borda mm", UiKit.Num(e.StrokeWidth, 0, 5, 0.1, v => Edit("sw" + e.Id, () => e.StrokeWidth = v), "0.0")),
            UiKit.Label("A foto é recortada automaticamente para preencher o formato, sem distorcer.", 11)));
        ((TextBlock)((StackPanel)_props.Children[^1]).Children[^1]).TextWrapping = TextWrapping.Wrap;
    }

    void BuildImageProps(BadgeElement e)
    {
        // The empty action is a placeholder; the real click handler is added next because it needs
        // the button itself as the gallery's anchor.
        var pick = UiKit.Btn("Escolher / importar imagem…", () => { }, null, wide: true);
        pick.Click += (_, _) => UiKit.ShowImageGallery(pick, name => { PickImageFor(e, name); }, false);
        _props.Children.Add(UiKit.Section("Imagem", pick,
            UiKit.Label(string.IsNullOrEmpty(e.Image) ? "Nenhuma imagem" : e.Image, 11),
            UiKit.Label("PNG com fundo transparente funciona melhor para logotipos.", 11)));
    }

    void BuildCodeProps(BadgeElement e)
    {
        var text = UiKit.Text(e.Text, v => Edit("ctxt" + e.Id, () => e.Text = v));
        var insert = new ComboBox
        {
            ItemsSource = Person.Campos.Select(c => "{" + c + "}").ToList(),
            PlaceholderText = "Usar campo da pessoa…", HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Unlike text elements, choosing a field here replaces the whole content.
        insert.SelectionChanged += (_, _) => { if (insert.SelectedItem is string s) text.Text = s; };

        _props.Children.Add(UiKit.Section(e.Kind == ElementKind.Barcode ? "Código de barras (Code 128)" : "QR Code",
            UiKit.Row("Conteúdo", text), insert,
            UiKit.Row("Cor", UiKit.ColorField(e.Color, v => Edit("col" + e.Id, () => e.Color = v)))));
    }

    void BuildShapeProps(BadgeElement e)
    {
        var rows = new List<Control>
        {
            UiKit.Row("Preenchimento", UiKit.ColorField(e.Fill, v => Edit("fill" + e.Id, () => e.Fill = v))),
            UiKit.Row("Cor da borda", UiKit.ColorField(e.Stroke, v => Edit("stroke" + e.Id, () => e.Stroke = v))),
            UiKit.Row("Borda mm", UiKit.Num(e.StrokeWidth, 0, 10, 0.1, v => Edit("sw" + e.Id, () => e.StrokeWidth = v), "0.0"))
        };
        // Only rectangles get a corner radius row; ellipses share the fill and border rows.
        if (e.Kind == ElementKind.Rectangle)
            rows.Add(UiKit.Row("Arredondar mm", UiKit.Num(e.CornerRadius, 0, 40, 0.5, v => Edit("cr" + e.Id, () => e.CornerRadius = v), "0.0")));
        _props.Children.Add(UiKit.Section("Forma", rows.ToArray()));
    }

    void BuildCardProps()
    {
        // Settings here apply to the template and to the side being shown.
        var t = _t!;
        var side = t.Side(_back);
        _props.Children.Add(new TextBlock { Text = "Cartão PVC", FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 6) });
        _props.Children.Add(UiKit.Section("Modelo",
            UiKit.Row("Nome", UiKit.Text(t.Name, v => { Edit("tname", () =>
            {
                t.Name = v;
                // The combo items are rebuilt so the new name shows, then the same entry is
                // reselected under _sync so the template is not loaded again.
                _sync = true; var i = _templates.IndexOf(t); _templateBox.ItemsSource = _templates.Select(x => x.Name).ToList(); _templateBox.SelectedIndex = i; _sync = false;
            }); }))));
        var w = UiKit.Num(t.WidthMm, 20, 200, 0.1, v => Edit("tw", () => t.WidthMm = v), "0.0");
        var h = UiKit.Num(t.HeightMm, 20, 200, 0.1, v => Edit("th", () => t.HeightMm = v), "0.0");
        // Extra handlers resize the card on screen after each width or height change.
        w.ValueChanged += (_, _) => ApplyTpl();
        h.ValueChanged += (_, _) => ApplyTpl();
        var presets = new ComboBox
        {
            ItemsSource = new[] { "Padrão CR80 — 54 × 85,6 mm", "54 × 85 mm", "Horizontal — 85,6 × 54 mm", "Horizontal — 85 × 54 mm" },
            PlaceholderText = "Tamanhos prontos…",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        presets.SelectionChanged += (_, _) =>
        {
            // Preset sizes in millimetres, portrait then landscape.
            var (tw, th) = presets.SelectedIndex switch
            {
                0 => (54.0, 85.6), 1 => (54.0, 85.0), 2 => (85.6, 54.0), 3 => (85.0, 54.0), _ => (t.WidthMm, t.HeightMm)
            };
            // A cleared selection changes nothing.
            if (presets.SelectedIndex < 0) return;
            Edit("size", () => { t.WidthMm = tw; t.HeightMm = th; });
            ApplyTpl();
            // Rebuilt so the width and height fields show the preset values.
            RebuildProps();
        };
        _props.Children.Add(UiKit.Section("Tamanho", presets,
            UiKit.Row("Largura mm", w), UiKit.Row("Altura mm", h),
            UiKit.Row("Cantos mm", UiKit.Num(t.CornerMm, 0, 15, 0.5, v => Edit("corner", () => t.CornerMm = v), "0.0"))));

        var hasBack = new CheckBox { Content = "Este modelo tem verso", IsChecked = t.HasBack };
        hasBack.IsCheckedChanged += (_, _) => Edit("hasback", () => t.HasBack = hasBack.IsChecked == true);
        // Runs after the edit handler: the view is refreshed and, when the back is removed, the
        // editor returns to the front.
        hasBack.IsCheckedChanged += (_, _) => { if (!_sync) { ApplyTpl(); if (!t.HasBack) SetSide(false, rebuild: true); } };
        _props.Children.Add(UiKit.Section("Frente e verso", hasBack));

        var bgBtn = UiKit.Btn("Escolher imagem de fundo…", () => { }, null, wide: true);
        // allowNone lets the gallery return an empty name, which removes the side's background
        // image.
        bgBtn.Click += (_, _) => UiKit.ShowImageGallery(bgBtn, name =>
        {
            Touch("bg");
            side.BackgroundImage = name;
            BadgeRenderer.ClearImageCache();
            Changed(false);
            RebuildProps();
        }, allowNone: true);
        // The section title and label follow the side being shown, since each side has its own
        // background.
        _props.Children.Add(UiKit.Section(_back ? "Fundo do verso" : "Fundo da frente",
            UiKit.Row("Cor", UiKit.ColorField(side.BackgroundColor, v => Edit("bgc", () => side.BackgroundColor = v))),
            bgBtn,
            UiKit.Label(string.IsNullOrEmpty(side.BackgroundImage) ? "Sem imagem de fundo" : "Imagem: " + side.BackgroundImage, 11),
            UiKit.Btn("Remover imagem de fundo", () => Edit("bg", () => side.BackgroundImage = ""),
                wide: false).With(b => b.Click += (_, _) => RebuildProps())));

        // These editor options change only the surface, not the template, so they are neither
        // undone nor saved.
        var safe = new CheckBox { Content = "Mostrar área segura (3 mm)", IsChecked = _surface.ShowSafeArea };
        safe.IsCheckedChanged += (_, _) => { _surface.ShowSafeArea = safe.IsChecked == true; _surface.InvalidateVisual(); };
        var snap = new CheckBox { Content = "Ímã nas guias de alinhamento", IsChecked = _surface.SnapEnabled };
        snap.IsCheckedChanged += (_, _) => _surface.SnapEnabled = snap.IsChecked == true;
        _props.Children.Add(UiKit.Section("Editor", safe, snap));
        _props.Children.Add(UiKit.Label("Clique em um elemento no cartão para editá-lo.", 11));
    }
}
