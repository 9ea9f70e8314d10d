using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using static MelsaRa.DiskImage.Shared.Logic.Backup.BackupSet;
using static MelsaRa.DiskImage.Shared.Logic.Info.TargetPath;


namespace MelsaRa.DiskImage.WinApp.UI
{
    namespace Settings
    {
        namespace Controls
        {
            /// <summary>
            /// Control zum Anzeigen und Editieren von FileNameTemplates.
            /// </summary>
            public partial class FileNameTemplateControl : UserControl
            {
                #region Public Members


                /// <summary>
                /// Quell-Settingsobjekt
                /// </summary>
                public BackupSettings? BackupSettings;




                /// <summary>
                /// Property für den Template Pfad
                /// </summary>
                public string TemplatePath
                {
                    get
                    {
                        // Reads the text box directly, so the value is the raw text with no
                        // trimming; surrounding spaces reach the preview and any caller unchanged.
                        return TargetPathTextBox.Text;
                    }
                    set
                    {
                        // Setting the text raises TextChanged, which refreshes the preview and
                        // raises TemplateChanged, so a programmatic assignment also counts as a
                        // change.
                        TargetPathTextBox.Text = value;
                    }
                }

                /// <summary>
                /// Property für den Template FileName
                /// </summary>
                public string TemplateFileName
                {
                    get
                    {
                        // Unlike the restore folder control, this getter does not trim, so
                        // trailing spaces become part of the file name template.
                        return FileNameTextBox.Text;
                    }
                    set
                    {
                        // Like TemplatePath, assigning here raises TextChanged and therefore
                        // TemplateChanged as well.
                        FileNameTextBox.Text = value;
                    }
                }

                /// <summary>
                /// Property für die Extension
                /// </summary>
                public string Extension
                {
                    get
                    {
                        // With no settings loaded the extension of the undefined format is looked up;
                        // the preview is skipped in that case anyway, because Update checks
                        // BackupSettings first.
                        return GetImageFormatExtension(BackupSettings?.ImageFormat ?? default);
                    }
                }

                #endregion


                /// <summary>
                /// CTOR
                /// </summary>
                public FileNameTemplateControl()
                {
                    InitializeComponent();
                }


                /// <summary>
                /// Initialisiert das Control mit dem übergebenen Settingsobjekt
                /// </summary>
                /// <param name="backupSettings">Settingsobjekt im welchem die Templates stehen</param>
                public void Init(BackupSettings backupSettings)
                {
                    // Wir merken uns das Objekt
                    BackupSettings = backupSettings;
                }

                /// <summary>
                /// Aktualisiert den aktuellen Text etc.
                /// </summary>
                public void Update()
                {
                    // Until Init has been called the preview keeps its previous text, but the
                    // placeholder button state is still refreshed below.
                    if (BackupSettings != null)
                    {
                        // The preview is rebuilt from the current text of both boxes on every
                        // keystroke, so it always matches what the user sees.
                        PreviewTextBlock.Text = CreateNewFilename(BackupSettings.GetTargetFoldersSave, TemplatePath, TemplateFileName, Extension);
                    }
                    // Runs even without settings, so the placeholder button follows focus before
                    // Init as well.
                    UpdateButtons();
                }







                #region Eventhandling


                /// <summary>
                /// Wir signalisieren dem aufrufenden Objekt, wenn etwas im Control geändert wurde.
                /// </summary>
                public event EventHandler TemplateChanged;



                /// <summary>
                /// Der TargetPath wurde geändert, wir passen den Text an
                /// </summary>
                /// <param name="sender">TextBox</param>
                /// <param name="e">EventArgs</param>
                private void TargetPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
                {
                    // We need to update
                    Update();

                    // We signal that template control has changed
                    TemplateChanged?.Invoke(this, new EventArgs());
                }

                /// <summary>
                /// The filename has changed, we update the text
                /// </summary>
                /// <param name="sender">TextBox</param>
                /// <param name="e">EventArgs</param>
                private void FileNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
                {
                    // We need to update
                    Update();

                    // We signal that template control has changed
                    TemplateChanged?.Invoke(this, new EventArgs());
                }


                /// <summary>
                /// Aktualisiert die Menüschaltfläche
                /// </summary>
                private void UpdateButtons()
                {
                    // If we have a textbox focused, we can use the button
                    Menu_Placeholders.IsEnabled = LastFocusedTextBox != null;
                }

                /// <summary>
                /// Fügt einen Platzhalter in die TextBox ein
                /// </summary>
                /// <param name="placeholder">In die Textbox einzufügender Platzhalter</param>
                private void InsertPlaceholderIntoTextBox(PlaceholderEnum placeholder)
                {
                    // Quit if nothing is focused
                    if (LastFocusedTextBox == null)
                    {
                        // The button is disabled while no box has had focus, so this guard only
                        // matters if the handler is reached some other way.
                        return;
                    }


                    // Get caret position
                    int pos = LastFocusedTextBox.CaretIndex;

                    // Inster the text
                    LastFocusedTextBox.Text = LastFocusedTextBox.Text.Insert(pos, GetPlaceholderString(placeholder));

                    // Again set the focus
                    LastFocusedTextBox.Focus();

                    // We insert it after the inserted text
                    LastFocusedTextBox.CaretIndex = pos + (GetPlaceholderString(placeholder).Length);
                }


                /// <summary>
                /// Each menu handler maps one menu entry to a placeholder; the menu item and its
                /// handler must be added together in the XAML.
                /// </summary>
                private void Menu_Placeholders_DefaultPath_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.DefaultPath);
                }

                private void Menu_Placeholders_ComputerName_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.ComputerName);
                }

                private void Menu_Placeholders_UserName_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.UserName);
                }

                private void Menu_Placeholders_Year_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Year);
                }

                private void Menu_Placeholders_Month_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Month);
                }

                private void Menu_Placeholders_Day_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Day);
                }

                private void Menu_Placeholders_Hours_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Hours);
                }

                private void Menu_Placeholders_Minutes_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Minutes);
                }

                private void Menu_Placeholders_Seconds_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Seconds);
                }


                private void Menu_Placeholders_Weekday_Click(object sender, RoutedEventArgs e)
                {
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Weekday);
                }

                private void Menu_Placeholders_CalendarWeek_Click(object sender, RoutedEventArgs e)
                {
                    // The menu entry is named CalendarWeek, but the enum member it inserts is
                    // Week.
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Week);
                }

                private void Menu_Placeholders_Extension_Click(object sender, RoutedEventArgs e)
                {
                    // Only this control offers the Extension placeholder; the restore folder menu
                    // has no such entry.
                    InsertPlaceholderIntoTextBox(PlaceholderEnum.Extension);
                }



                #endregion

                /// <summary>
                /// Das zuletzt fokussierte Textfeld, in das die Platzhalter eingefügt werden.
                /// </summary>
                private TextBox LastFocusedTextBox;


                private void TargetPathTextBox_GotFocus(object sender, RoutedEventArgs e)
                {
                    // Remembered so a placeholder chosen from the menu goes into this box after
                    // focus has moved to the button.
                    LastFocusedTextBox = TargetPathTextBox;
                    // Enables the placeholder button once a box has been focused; it starts
                    // disabled in the XAML.
                    UpdateButtons();
                }

                private void FileNameTextBox_GotFocus(object sender, RoutedEventArgs e)
                {
                    LastFocusedTextBox = FileNameTextBox;
                    UpdateButtons();
                }


                /// <summary>
                /// Empty on purpose: the last focused box must stay remembered after focus leaves
                /// it, or clicking the menu button would lose the target.
                /// </summary>
                private void FileNameTextBox_LostFocus(object sender, RoutedEventArgs e)
                {
                }

                private void TargetPathTextBox_LostFocus(object sender, RoutedEventArgs e)
                {
                }

                /// <summary>
                /// A button does not open its ContextMenu on a left click, so it is opened
                /// explicitly.
                /// </summary>
                private void Menu_Placeholders_Click(object sender, RoutedEventArgs e)
                {
                    // Event hack for contextmenu
                    Menu_Placeholders.ContextMenu.IsOpen = true;
                }

                private void ResetPlaceholders_Click(object sender, RoutedEventArgs e)
                {
                    // Ask the user?
                    if (MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Settings.ResetPlaceholders_Msg_Text, MelsaRa.DiskImage.Resources.Properties.Settings.ResetPlaceholders_Msg_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // We clear the text boxes
                        TargetPathTextBox.Text = string.Empty;
                        // Clearing each box raises TextChanged, so the preview updates and
                        // TemplateChanged fires once per box, up to twice in all.
                        FileNameTextBox.Text = string.Empty;
                    }
                }
            }
        }
    }
}
