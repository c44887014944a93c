/*
 * Top-level window whose content and layout come entirely from its markup.
 */
using System.Windows;

namespace BrinoMex.App.Views;

public partial class ShellWindow : Window 
{
    public ShellWindow()
    {
        InitializeComponent();
    }
}
