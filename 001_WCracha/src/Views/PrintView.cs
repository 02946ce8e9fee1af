/*
 * Lets the user pick people and a badge template, preview one badge front or back, and then print
 * straight to a card printer, write a PDF, or export PNG images. The constructor builds the layout
 * and calls Reload, which fills the people and template lists; Filter and UpdatePreview then keep
 * the list and preview in step. The _loading flag mutes the selection handlers while lists are
 * refilled in code. Each printer's settings are loaded into the controls by LoadCfg and written
 * back by SaveCfg on every edit, and PrintDirect hands rendered bitmaps to CardPrinter on a
 * background task.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WCracha.Models;
using WCracha.Rendering;
using WCracha.Services;

namespace WCracha.Views;

public class PrintView : UserControl
{
    /// <summary>
    /// Every person from the database; Filter shows a subset of it in _list.
    /// </summary>
    List<Person> _all = new();
    List<BadgeTemplate> _templates = new();
    /// <summary>
    /// The combo's items are built from _templates in the same order, so its index maps straight to
    /// a template; no selection or an empty list gives null.
    /// </summary>
    BadgeTemplate? Tpl => _tplBox.SelectedIndex>=0 && _tplBox.SelectedIndex<_templates.Count ? _templates[_tplBox.SelectedIndex] : null;
    readonly ListBox _list;
    readonly TextBox _search;
    readonly ComboBox _tplBox, _layoutBox;
    readonly CheckBox _withBack, _marks;
    readonly BadgeView _preview;
    readonly TextBlock _info, _sel;
    /// <summary>
    /// _back is the preview side chosen with the flip button; _loading is true while code refills
    /// lists, so the selection handlers skip their work.
    /// </summary>
    bool _back, _loading;
    /// <summary>
    /// Person shown in the preview, taken from the selection.
    /// </summary>
    Person? _focus;

    public PrintView()
    {
        // Toggle mode makes each click add or remove one item without clearing the others.
        _list=new ListBox{SelectionMode=SelectionMode.Multiple|SelectionMode.Toggle};
        _search=new TextBox{Watermark="Filtrar…"};
        _tplBox=new ComboBox{HorizontalAlignment=HorizontalAlignment.Stretch};
        _layoutBox=new ComboBox{HorizontalAlignment=HorizontalAlignment.Stretch};
        _withBack=new CheckBox{Content="Incluir o verso",IsChecked=true};
        _marks=new CheckBox{Content="Marcas de corte (folha A4)",IsChecked=true};
        _preview=new BadgeView{Width=216,Height=342,Rounded=true};
        _info=UiKit.Label("");_sel=UiKit.Label("");

        var root=new Grid{ColumnDefinitions=new ColumnDefinitions("*,390")};
        root.Background=new SolidColorBrush(UiKit.Surface);
        var left=new Grid{RowDefinitions=new RowDefinitions("Auto,Auto,*,Auto"),Margin=new Avalonia.Thickness(16)};
        left.Children.Add(new TextBlock{Text="Imprimir crachás",FontSize=22,FontWeight=FontWeight.Bold,Margin=new Avalonia.Thickness(0,0,0,10)});
        var srch=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        _search.MinWidth=260;_search.TextChanged+=(_,_)=>Filter();
        srch.Children.Add(_search);
        srch.Children.Add(UiKit.Btn("Selecionar todos",()=>_list.SelectAll()));
        srch.Children.Add(UiKit.Btn("Limpar seleção",()=>_list.UnselectAll()));
        srch.Children.Add(_sel);
        Grid.SetRow(srch,1);left.Children.Add(srch);

        _list.Margin=new Avalonia.Thickness(0,10);_list.Background=Brushes.White;_list.CornerRadius=new Avalonia.CornerRadius(8);
        _list.ItemTemplate=new Avalonia.Controls.Templates.FuncDataTemplate<Person>((p,_)=>{
            var sp=new StackPanel();
            // A recycled row can be built with no item (null) while the list is refiltered.
            if(p==null)return sp;
            sp.Children.Add(new TextBlock{Text=p.Nome,FontWeight=FontWeight.SemiBold});
            sp.Children.Add(UiKit.Label($"#{p.Id}  {p.CargoFuncao}{(string.IsNullOrEmpty(p.Setor)?"":" · "+p.Setor)}",11));
            sp.Margin=new Avalonia.Thickness(2,3);
            return sp;});
        // The last selected item becomes the preview person, so the badge shown is the most
        // recently added one; while _loading is set, neither the count nor the focus changes.
        _list.SelectionChanged+=(_,_)=>{if(_loading)return;_sel.Text=$"{_list.SelectedItems?.Count??0} selecionada(s)";_focus=_list.SelectedItems?.Cast<Person>().LastOrDefault();UpdatePreview();};
        Grid.SetRow(_list,2);left.Children.Add(_list);
        root.Children.Add(left);

        var right=new Border{Background=Brushes.White,BorderBrush=new SolidColorBrush(UiKit.Line),BorderThickness=new Avalonia.Thickness(1,0,0,0),Padding=new Avalonia.Thickness(18)};
        Grid.SetColumn(right,1);
        var rs=new StackPanel{Spacing=8};
        rs.Children.Add(UiKit.Section("Modelo",_tplBox));
        _tplBox.SelectionChanged+=(_,_)=>UpdatePreview();
        _layoutBox.ItemsSource=new[]{"Impressora de cartão PVC (1 por página)","Folha A4 (várias por folha)"};
        _layoutBox.SelectedIndex=0;
        rs.Children.Add(UiKit.Section("Opções (PDF e impressão)",_layoutBox,_withBack,_marks));
        var pv=new Border{Child=_preview,HorizontalAlignment=HorizontalAlignment.Center,CornerRadius=new Avalonia.CornerRadius(10),BoxShadow=new BoxShadows(new BoxShadow{Blur=20,OffsetY=5,Color=Avalonia.Media.Color.Parse("#40000000")})};
        // The button is created with an empty action so the Click handler below can refer to the
        // button itself and swap its caption.
        var flip=UiKit.Btn("Ver verso",()=>{});flip.HorizontalAlignment=HorizontalAlignment.Center;
        flip.Click+=(_,_)=>{_back=!_back;flip.Content=_back?"Ver frente":"Ver verso";UpdatePreview();};
        rs.Children.Add(UiKit.Section("Pré-visualização",pv,flip));
        rs.Children.Add(BuildPrinterSection());
        var printDirect=UiKit.Btn("🖨  Imprimir direto na impressora",()=>PrintDirect(false),"Envia cada crachá (frente/verso) para a impressora de cartão selecionada",true);
        var save=UiKit.Btn("Salvar PDF…",()=>Run(false,true));var open=UiKit.Btn("Abrir PDF",()=>Run(false,false));
        var png=UiKit.Btn("Exportar imagem PNG (300 dpi)…",ExportPng);
        foreach(var b in new Button[]{printDirect,save,open,png})b.HorizontalAlignment=HorizontalAlignment.Stretch;
        printDirect.Padding=new Avalonia.Thickness(12,10);
        rs.Children.Add(printDirect);
        rs.Children.Add(UiKit.Section("Arquivo",save,open,png));
        rs.Children.Add(_info);
        right.Child=new ScrollViewer{Content=rs};
        root.Children.Add(right);
        Content=root;
        // Runs last because Reload and Filter use controls that are built above.
        Reload();
    }

    // ---------- impressora de cartão ----------
    readonly ComboBox _printerBox=new ComboBox{HorizontalAlignment=HorizontalAlignment.Stretch};
    readonly ComboBox _orientBox=new ComboBox{HorizontalAlignment=HorizontalAlignment.Stretch};
    /// <summary>
    /// Created in BuildPrinterSection, so they stay null until that runs; SaveCfg checks for this.
    /// </summary>
    NumericUpDown _offX=null!,_offY=null!,_scale=null!,_copies=null!;
    readonly CheckBox _duplex=new CheckBox{Content="Frente e verso automático (duplex do driver)"};
    List<string> _printers = new();
    /// <summary>
    /// Settings of the printer now selected; an empty Printer name means none is chosen yet.
    /// </summary>
    PrinterConfig _cfg = new();
    bool _cfgLoading;

    Avalonia.Controls.Control BuildPrinterSection()
    {
        // The item order must match the CardOrientation values, because LoadCfg and SaveCfg cast
        // the index to and from that enum.
        _orientBox.ItemsSource=new[]{"Retrato (cartão na vertical)","Paisagem — girar 90° horário","Paisagem — girar 90° anti-horário","Retrato — girar 180°"};
        _printers=CardPrinter.Printers();
        // Display names get a prefix, so the selected index, not the text, is used to look up the
        // raw name in _printers.
        _printerBox.ItemsSource=_printers.Select(n=>(CardPrinter.IsCardPrinter(n)?"🪪 ":"")+n).ToList();
        var def=CardPrinter.DefaultPrinter();
        var cfgs=PrinterConfig.LoadAll();
        // Priority: the first installed printer that already has saved settings, then the first
        // one recognised as a card printer, then the system default, then any printer.
        var chosen=_printers.FirstOrDefault(n=>cfgs.ContainsKey(n)) ?? _printers.FirstOrDefault(CardPrinter.IsCardPrinter) ?? def ?? _printers.FirstOrDefault();
        _offX=UiKit.Num(0,-10,10,.1,_=>SaveCfg());
        _offY=UiKit.Num(0,-10,10,.1,_=>SaveCfg());
        _scale=UiKit.Num(100,90,110,.5,_=>SaveCfg());
        _copies=UiKit.Num(1,1,99,1,_=>SaveCfg(),"0");
        _printerBox.SelectionChanged+=(_,_)=>{if(_printerBox.SelectedIndex>=0)LoadCfg(_printers[_printerBox.SelectedIndex]);};
        _orientBox.SelectionChanged+=(_,_)=>SaveCfg();
        _duplex.IsCheckedChanged+=(_,_)=>SaveCfg();
        // Runs after the numeric controls exist and the handler is attached, so the selection
        // change calls LoadCfg and fills every control.
        if(chosen!=null)_printerBox.SelectedIndex=_printers.IndexOf(chosen);

        var props=UiKit.Btn("Propriedades do driver…",()=>{
            if(_cfg.Printer=="")return;
            var win=Avalonia.Controls.TopLevel.GetTopLevel(this);
            // With no window or handle, Zero is passed to the driver dialog.
            var h=win?.TryGetPlatformHandle()?.Handle ?? System.IntPtr.Zero;
            if(!CardPrinter.OpenDriverProperties(_cfg.Printer,h))_info.Text="Não foi possível abrir as propriedades do driver.";
        },"Tipo de fita, painel K, laminação, tarja magnética, qualidade… (definidos no driver do fabricante)");
        var test=UiKit.Btn("Imprimir cartão de teste",()=>PrintDirect(true),"Imprime o modelo atual com dados de exemplo para calibrar posição e orientação");
        props.HorizontalAlignment=test.HorizontalAlignment=HorizontalAlignment.Stretch;
        var help=UiKit.Label("Impressoras com 🪪 foram reconhecidas como de cartão (Zebra, Entrust/Datacard, Fargo/HID, Evolis, Magicard, Matica…). Instale o driver do fabricante.",11);
        help.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
        return UiKit.Section("Impressora de cartão PVC",
            _printerBox,
            UiKit.Row("Orientação",_orientBox,84),
            UiKit.Row("Ajuste X (mm)",_offX,104),UiKit.Row("Ajuste Y (mm)",_offY,104),
            UiKit.Row("Escala %",_scale,84),UiKit.Row("Cópias",_copies,84),
            _duplex,props,test,help);
    }

    static Avalonia.Controls.Control Place(Avalonia.Controls.Control c,int col){Grid.SetColumn(c,col);return c;}

    void LoadCfg(string printer)
    {
        // Setting the controls below fires their change handlers; the flag stops SaveCfg from
        // writing a half-loaded mix of old and new values.
        _cfgLoading=true;
        _cfg=PrinterConfig.For(printer);_cfg.Printer=printer;
        _orientBox.SelectedIndex=(int)_cfg.Orientation;
        _offX.Value=(decimal)_cfg.OffsetXmm;_offY.Value=(decimal)_cfg.OffsetYmm;
        _scale.Value=(decimal)_cfg.ScalePercent;_copies.Value=_cfg.Copies;
        _duplex.IsChecked=_cfg.Duplex;
        _cfgLoading=false;
    }
    void SaveCfg()
    {
        // Skips saving while loading, before a printer is chosen, or before the numeric controls
        // exist.
        if(_cfgLoading||_cfg.Printer==""||_offX==null)return;
        // An orientation box with no selection (-1) is stored as the first orientation.
        _cfg.Orientation=(CardOrientation)System.Math.Max(0,_orientBox.SelectedIndex);
        _cfg.OffsetXmm=(double)(_offX.Value??0);_cfg.OffsetYmm=(double)(_offY.Value??0);
        _cfg.ScalePercent=(double)(_scale.Value??100);_cfg.Copies=(int)(_copies.Value??1);
        _cfg.Duplex=_duplex.IsChecked==true;
        // If saving fails, the new values stay only in the in-memory config.
        try{_cfg.Save();}catch{}
    }

    async void PrintDirect(bool test)
    {
        var t=Tpl;
        if(t==null){_info.Text="Crie um modelo no Editor primeiro.";return;}
        if(_cfg.Printer==""){_info.Text="Nenhuma impressora instalada.";return;}
        // A test print uses one sample person in place of the list selection; Chosen reports its
        // own error and returns null.
        var people=test?new List<Person>{Person.Exemplo()}:Chosen();
        if(people==null)return;
        var pages=new List<System.Drawing.Bitmap>();
        try
        {
            _info.Text="Preparando…";
            // Gives the UI a chance to show the status text before rendering starts on this
            // thread.
            await System.Threading.Tasks.Task.Yield();
            var back=_withBack.IsChecked==true && t.HasBack;
            foreach(var p in people)
            {
                // Pages go in front, back order per person; three people with the back side
                // included give six pages.
                pages.Add(Exporter.RenderDrawing(t,false,p,300));
                if(back)pages.Add(Exporter.RenderDrawing(t,true,p,300));
            }
            // The values are copied into locals so the background task does not read fields that
            // may change while it runs.
            var cfg=_cfg;double w=t.WidthMm,h=t.HeightMm;string name="WCracha - "+t.Name;
            _info.Text=$"Enviando {people.Count} crachá(s) para {cfg.Printer}…";
            await System.Threading.Tasks.Task.Run(()=>CardPrinter.Print(pages,w,h,cfg,name));
            _info.Text=$"✓ {people.Count} crachá(s) enviados para “{cfg.Printer}”.";
        }
        catch(System.Exception ex){_info.Text="Erro ao imprimir: "+ex.Message;}
        finally{foreach(var b in pages)b.Dispose();}
    }

    public void Reload()
    {
        // If the database read fails, the list is left empty.
        try{_all=Db.List();}catch{_all=new();}
        _templates=Storage.LoadTemplates();
        var i=System.Math.Max(0,_tplBox.SelectedIndex);
        // Keeps the previous template index but clamps it to the new list: index 3 with two
        // templates becomes 1, and an empty list gives -1, meaning no selection.
        _loading=true;_tplBox.ItemsSource=_templates.Select(t=>t.Name).ToList();_tplBox.SelectedIndex=System.Math.Min(i,_templates.Count-1);_loading=false;
        Filter();UpdatePreview();
    }

    void Filter()
    {
        var q=(_search.Text??"").Trim();
        // Ids of the selected people are kept so the selection survives the new filter.
        var sel=_list.SelectedItems?.Cast<Person>().Select(p=>p.Id).ToHashSet()??new();
        // Matches a case-insensitive substring of Nome or Setor, or the exact Id text; a search of
        // "12" finds Id 12 and any name containing "12".
        var list=_all.Where(p=>string.IsNullOrEmpty(q)||p.Nome.Contains(q,System.StringComparison.CurrentCultureIgnoreCase)||p.Setor.Contains(q,System.StringComparison.CurrentCultureIgnoreCase)||p.Id.ToString()==q).ToList();
        _loading=true;_list.ItemsSource=list;_list.UnselectAll();
        // Selected people hidden by the filter are dropped from the selection.
        foreach(var p in list.Where(p=>sel.Contains(p.Id)))_list.SelectedItems?.Add(p);
        // _focus is not touched here because the selection handler was muted.
        _loading=false;
        _sel.Text=$"{_list.SelectedItems?.Count??0} selecionada(s)";
    }

    void UpdatePreview()
    {
        var t=Tpl;if(t==null||_loading)return;
        _preview.Template=t;_preview.BackSide=_back && t.HasBack;_preview.Person=_focus;
        // Width stays 216 and height follows the template ratio: 54 × 85.6 mm gives 216 × 85.6 /
        // 54 ≈ 342. Design mode is on when there is no preview person or that person has no Foto.
        _preview.Width=216;_preview.Height=216*t.HeightMm/t.WidthMm;_preview.DesignMode=_focus?.Foto==null;
        _preview.InvalidateVisual();
    }

    List<Person>? Chosen()
    {
        var sel=_list.SelectedItems?.Cast<Person>().ToList() ?? new();
        // Sets the status message and returns null so callers just stop.
        if(sel.Count==0){_info.Text="Selecione ao menos uma pessoa na lista.";return null;}
        if(Tpl==null){_info.Text="Crie um modelo no Editor primeiro.";return null;}
        return sel;
    }

    async void Run(bool print, bool save=false)
    {
        var people=Chosen();var t=Tpl;if(people==null||t==null)return;
        try
        {
            string path;
            if(save)
            {
                var p=await UiKit.SaveFile(this,"Salvar PDF",$"crachas_{System.DateTime.Now:yyyyMMdd_HHmm}","pdf","PDF");
                if(p==null)return;
                path=p;
            }
            else path=Path.Combine(Storage.SaidaDir,$"crachas_{System.DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            _info.Text="Gerando PDF…";
            await System.Threading.Tasks.Task.Yield();
            // Index 1 is the A4 sheet; any other index uses the one-card-per-page layout.
            var layout=_layoutBox.SelectedIndex==1?PrintLayout.SheetA4:PrintLayout.PvcCard;
            Exporter.SavePdf(t,people,path,layout,_withBack.IsChecked==true,_marks.IsChecked==true);
            if(print)
            {
                if(!Exporter.TryPrint(path)){Exporter.Open(path);_info.Text="PDF aberto: use Ctrl+P para imprimir.";}
                else _info.Text=$"✓ {people.Count} crachá(s) enviados para a impressora.";
            }
            else
            {
                _info.Text=$"✓ PDF gerado ({people.Count} crachá(s)).";
                // A file chosen through the save dialog is not opened; an auto-named one is opened
                // after writing.
                if(!save)Exporter.Open(path);
            }
        }
        catch(System.Exception ex){_info.Text="Erro: "+ex.Message;}
    }

    async void ExportPng()
    {
        var t=Tpl;if(t==null)return;
        // Uses the preview person or else the first selected one; with neither, the template
        // renders with no person and the file name falls back to "modelo".
        var p=_focus ?? _list.SelectedItems?.Cast<Person>().FirstOrDefault();
        var path=await UiKit.SaveFile(this,"Salvar imagem","cracha_"+(p?.Nome??"modelo").Replace(' ','_'),"png","Imagem PNG");
        if(path==null)return;
        try
        {
            var dir=Path.GetDirectoryName(path)!;var name=Path.GetFileNameWithoutExtension(path);
            Exporter.SavePng(t,false,p,path);
            // The back goes beside the front with a suffix: choosing cracha_Ana_Souza.png also
            // writes cracha_Ana_Souza_verso.png in the same folder.
            if(t.HasBack && _withBack.IsChecked==true) Exporter.SavePng(t,true,p,Path.Combine(dir,name+"_verso.png"));
            _info.Text="✓ Imagem salva.";
        }
        catch(System.Exception ex){_info.Text="Erro: "+ex.Message;}
    }
}
