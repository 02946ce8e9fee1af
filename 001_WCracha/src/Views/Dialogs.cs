/*
 * Builds small fixed-width dialog windows in code. Confirm asks a two-button question and Info
 * shows a message with one OK button. Each finds the window that holds the anchor control and
 * opens modally over it.
 */
using Avalonia;
using Avalonia.Controls;using Avalonia.Layout;using Avalonia.Media;using System.Threading.Tasks;
namespace WCracha.Views;

/// <summary>
/// Runs the action on the control and returns the same instance, for inline setup.
/// </summary>
internal static class ControlExt{public static T With<T>(this T c,System.Action<T> a){a(c);return c;}}

public static class Dialogs
{
    public static async Task<bool> Confirm(Control anchor,string message,string yes="Sim",string no="Cancelar")
    {
        var owner=TopLevel.GetTopLevel(anchor)as Window;
        // Only the yes button sets result to true, so closing with the other button or the title
        // bar yields false.
        bool result=false;
        var win=new Window{Title="WCracha",Width=400,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var yesBtn=UiKit.Btn(yes,()=>{result=true;win.Close();},null,true,false);
        var noBtn=UiKit.Btn(no,()=>win.Close(),null,false,false);
        win.Content=new StackPanel{Margin=new(24),Spacing=20,Children={new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,FontSize=14},
                new StackPanel{HorizontalAlignment=HorizontalAlignment.Right,Orientation=Orientation.Horizontal,Spacing=8,Children={noBtn,yesBtn}}}};
        // Both ways finish only when the window closes, so result already holds the choice.
        if(owner!=null)await win.ShowDialog(owner);
        else{var closed=new TaskCompletionSource();win.Closed+=(_,_)=>closed.TrySetResult();win.Show();await closed.Task;}
        return result;
    }
    public static async Task Info(Control anchor,string message)
    {
        var owner=TopLevel.GetTopLevel(anchor)as Window;
        var win=new Window{Title="WCracha",Width=420,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        win.Content=new StackPanel{Margin=new(24),Spacing=20,Children={new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,FontSize=14},
                new StackPanel{HorizontalAlignment=HorizontalAlignment.Right,Orientation=Orientation.Horizontal,Children={UiKit.Btn("OK",()=>win.Close(),null,true,false)}}}};
        if(owner!=null)await win.ShowDialog(owner);else win.Show();
    }
}
