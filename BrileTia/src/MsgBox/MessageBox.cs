using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace MsgBox {
    class MessageBox : Window {
        public MessageBox() {
            buttonPanel = new StackPanel() { HorizontalAlignment = HorizontalAlignment.Center, Orientation = Orientation.Horizontal, Margin = new(0, 20, 0, 0) };
            text = new TextBlock() { HorizontalAlignment = HorizontalAlignment.Center };
            CanResize = false;
            Width = 600;
            Height = 200;
            Content = new StackPanel() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { text, buttonPanel } };
        }
        public static Task<N.C.MessageBoxResult> Show(Window parent, string text, string title, N.C.MessageBoxButtons buttons) {
            N.C.MessageBoxResult res = N.C.MessageBoxResult.Ok;
            var msgbox = new MessageBox() { Title = title };
            msgbox.text.Text = text;
            // With def set, this button's result becomes the value returned if the window is
            // closed without a click; the last default added wins, so OkCancel and YesNoCancel
            // default to Cancel.
            void button(string caption, N.C.MessageBoxResult r, bool def = false) {
                var b = new Button() { Content = caption, Margin = new Thickness(10), Width = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
                b.Click += (_, _) => {
                    res = r;
                    msgbox.Close();
                };
                msgbox.buttonPanel.Children.Add(b);
                if (def) {
                    res = r;
                }
            }
            if (buttons == N.C.MessageBoxButtons.Ok || buttons == N.C.MessageBoxButtons.OkCancel) {
                button("Ok", N.C.MessageBoxResult.Ok, true);
            }
            if (buttons == N.C.MessageBoxButtons.YesNo || buttons == N.C.MessageBoxButtons.YesNoCancel) {
                button("Yes", N.C.MessageBoxResult.Yes);
                button("No", N.C.MessageBoxResult.No, true);
            }
            if (buttons == N.C.MessageBoxButtons.OkCancel || buttons == N.C.MessageBoxButtons.YesNoCancel) {
                button("Cancel", N.C.MessageBoxResult.Cancel, true);
            }

            var tcs = new TaskCompletionSource<N.C.MessageBoxResult>();
            // The result is delivered on Closed, so closing from the title bar still completes the
            // task.
            msgbox.Closed += (a, b) => tcs.TrySetResult(res);

            if (parent != null) {
                msgbox.ShowDialog(parent);
            } else {
                msgbox.Show();
            }
            return tcs.Task;
        }
        StackPanel buttonPanel;
        TextBlock text;
    }
}
