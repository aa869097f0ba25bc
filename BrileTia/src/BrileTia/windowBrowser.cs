using Avalonia.Controls;

namespace BrileTia
{
    /// <summary>The main window: holds the Blazor web view, or another control swapped in for it.</summary>
    public class windowBrowser : Window
    {
        public static Control webV;
        private readonly Grid mainGrid = new Grid();

        public windowBrowser()
        {
            Title = "BrileTia";
            Width = 1280;
            Height = 800;
            Content = mainGrid;
        }

        public void SetMainGridElement(Control element)
        {
            mainGrid.Children.Clear();
            mainGrid.Children.Add(element);
        }
    }
}
