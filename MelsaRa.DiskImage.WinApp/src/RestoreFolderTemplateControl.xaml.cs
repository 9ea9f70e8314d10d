/*
 * Edits the restore folder scheme as two text templates, a base path and a folder name, and shows
 * the resulting path as a live preview. Init fills both boxes from the scheme's stored templates,
 * and Update rebuilds the preview through RestoreFolderSchm.Build. Each text change refreshes the
 * preview and then raises TemplateChanged. The placeholder menu inserts into whichever box last
 * had focus, falling back to the folder name box. The reset button restores the scheme's default
 * templates after the user confirms.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Windows;
using System.Windows.Controls;

using RestoreFolderSchm = MelsaRa.DiskImage.Shared.Logic.Info.RestoreFolderScheme;

namespace MelsaRa.DiskImage.WinApp.UI
{
    namespace Settings
    {
        namespace Controls
        {
            /// <summary>
            /// Editor for the restore target folder scheme (base path + folder name template).
            /// </summary>
            public partial class RestoreFolderTemplateControl : UserControl
            {
                #region Properties


                /// <summary>
                /// Editable restore folder path template.
                /// </summary>
                public string TemplatePath
                {
                    // The getter trims, so surrounding spaces never reach the preview or the
                    // owner: "  D:\Restore " reads as "D:\Restore". The setter writes the value
                    // unchanged.
                    get => BasePathTextBox.Text.Trim();
                    set => BasePathTextBox.Text = value;
                }

                /// <summary>
                /// Editable restore folder name template.
                /// </summary>
                public string TemplateFolderName
                {
                    // Trimmed on read, written as given, like TemplatePath.
                    get => FolderNameTextBox.Text.Trim();
                    set => FolderNameTextBox.Text = value;
                }

                /// <summary>
                /// Whether the current input yields a preview path.
                /// </summary>
                public bool IsValid => !string.IsNullOrWhiteSpace(PreviewTextBlock.Text);


                #endregion


                /// <summary>
                /// Signals the owner that the template has changed.
                /// </summary>
                public event RoutedEventHandler? TemplateChanged;


                /// <summary>
                /// CTOR
                /// </summary>
                public RestoreFolderTemplateControl()
                {
                    // Creates the named text boxes and the preview block that every property and
                    // handler below uses, so Init and Update only work after construction.
                    InitializeComponent();
                }


                /// <summary>
                /// Loads the current templates from settings.
                /// </summary>
                public void Init()
                {
                    // Both templates are read from static members of the scheme, so no settings
                    // object has to be passed in.
                    TemplatePath = RestoreFolderSchm.PathTemplate;
                    TemplateFolderName = RestoreFolderSchm.FolderNameTemplate;

                    // Refreshes the preview explicitly after loading, so IsValid reflects the
                    // loaded templates.
                    Update();
                }

                /// <summary>
                /// Refreshes the rendered preview.
                /// </summary>
                public void Update()
                {
                    // Build receives the trimmed templates and the scheme's default base folder.
                    // IsValid only checks this text, so a Build result that is empty or only
                    // whitespace marks the input as invalid.
                    PreviewTextBlock.Text = RestoreFolderSchm.Build(TemplatePath, TemplateFolderName, RestoreFolderSchm.DefaultBaseFolder);
                }


                /// <summary>
                /// Shared by both text boxes. The preview is updated before the event is raised, so
                /// an owner that reads IsValid in its handler sees the new state.
                /// </summary>
                private void Template_TextChanged(object sender, TextChangedEventArgs e)
                {
                    Update();
                    TemplateChanged?.Invoke(this, e);
                }

                /// <summary>
                /// Stays null until one of the boxes gets focus. It is only changed by the two
                /// GotFocus handlers, so it keeps pointing at the last box used even after focus
                /// moves to the menu button.
                /// </summary>
                private TextBox? _lastFocusedTextBox;

                private void BasePathTextBox_GotFocus(object sender, RoutedEventArgs e)
                {
                    _lastFocusedTextBox = BasePathTextBox;
                }

                private void FolderNameTextBox_GotFocus(object sender, RoutedEventArgs e)
                {
                    _lastFocusedTextBox = FolderNameTextBox;
                }

                /// <summary>
                /// Opens the button's context menu on a normal click.
                /// </summary>
                private void Menu_Placeholders_Click(object sender, RoutedEventArgs e)
                {
                    Menu_Placeholders.ContextMenu.IsOpen = true;
                }

                private void InsertPlaceholder(PlaceholderEnum placeholder)
                {
                    // Insert into the textbox the user was last editing
                    var textBox = _lastFocusedTextBox ?? FolderNameTextBox;
                    // Placeholder strings come from TargetPath, so both template editors insert
                    // the same tokens.
                    string placeholderString = MelsaRa.DiskImage.Shared.Logic.Info.TargetPath.GetPlaceholderString(placeholder);

                    // Inserts at the caret. For example, with "Restore" and the caret at 7, the
                    // placeholder is appended and the caret then moves to 7 plus the placeholder's
                    // length.
                    int pos = textBox.CaretIndex;
                    textBox.Text = textBox.Text.Insert(pos, placeholderString);
                    // The box gets focus back before the caret is set, so the user can keep typing
                    // right after the placeholder.
                    textBox.Focus();

                    // Place the caret after the inserted placeholder
                    textBox.CaretIndex = pos + placeholderString.Length;
                }

                /// <summary>
                /// Each menu handler passes exactly one placeholder to InsertPlaceholder.
                /// </summary>
                private void Menu_Placeholders_DefaultPath_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.DefaultPath);
                }

                private void Menu_Placeholders_ComputerName_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.ComputerName);
                }

                private void Menu_Placeholders_UserName_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.UserName);
                }

                private void Menu_Placeholders_Year_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Year);
                }

                private void Menu_Placeholders_Month_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Month);
                }

                private void Menu_Placeholders_Day_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Day);
                }

                private void Menu_Placeholders_Hours_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Hours);
                }

                private void Menu_Placeholders_Minutes_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Minutes);
                }

                private void Menu_Placeholders_Seconds_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Seconds);
                }

                private void Menu_Placeholders_Weekday_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Weekday);
                }

                private void Menu_Placeholders_CalendarWeek_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholder(PlaceholderEnum.Week);
                }

                private void ResetPlaceholders_Click(object sender, RoutedEventArgs e)
                {
                    // Ask the user
                    if (MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Settings.ResetPlaceholders_Msg_Text, MelsaRa.DiskImage.Resources.Properties.Settings.ResetPlaceholders_Msg_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        // Answering No leaves both templates unchanged.
                        return;
                    }

                    // The defaults are written through the property setters, so they appear in the
                    // boxes exactly as the scheme defines them.
                    TemplatePath = RestoreFolderSchm.DefaultPathTemplate;
                    TemplateFolderName = RestoreFolderSchm.DefaultFolderNameTemplate;
                }
            }
        }
    }
}
