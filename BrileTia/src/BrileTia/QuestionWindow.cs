/*
 * Shows a prompt window with a message, a text box, and OK and Cancel buttons. OK sets HasResult
 * to true, copies the box's text into Result and closes the window. Cancel only closes it, so both
 * fields keep their defaults. Callers read HasResult and Result once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrileTia
{
    public class QuestionWindow : Window
    {
        /// <summary>
        /// Stays false unless OK was pressed, so callers can tell a cancel or window close from an
        /// empty answer.
        /// </summary>
        public bool HasResult;
        public string Result = "";

        public QuestionWindow(string message)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 500;
            Height = 300;

            // Kept in a local so the OK handler can read the typed text after the layout is built.
            TextBox text = new TextBox();

            Title = "Question?";
            Content = new StackPanel()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5),
                Orientation = Avalonia.Layout.Orientation.Vertical,
                Children =
                {
                    new Label()
                    {
                        Content = message
                    },
                    text,
                    new StackPanel()
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new Button()
                            {
                                Content = "OK",
                                Width = 100,
                                Margin = new Thickness(5),
                                HorizontalContentAlignment = HorizontalAlignment.Center

                            }.OnClick((x, b) =>
                            {
                                HasResult = true;
                                Result = text.Text;
                                this.Close();
                            }),
                            new Button()
                            {
                                Content = "Cancel",
                                Width = 100,
                                Margin = new Thickness(5),
                                Background = Brushes.Gray,
                                HorizontalContentAlignment = HorizontalAlignment.Center

                            }.OnClick((s, b) =>
                            {
                        // Leaves HasResult and Result untouched, so this reads the same as closing
                        // the window any other way.
                        this.Close();
                            })
                        }
                    }
                }
            };
        }
    }
}
