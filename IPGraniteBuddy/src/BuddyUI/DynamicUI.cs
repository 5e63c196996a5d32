using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.IO;
using System.Text;
using System.Globalization;

using BuddyData.PKI;

namespace BuddyUI {
/// <summary>
/// Dynamic UI for handling subject input events.
/// </summary>
static class BuddyDynamicUI {

    /// <summary> Certificate signing request name field labels. </summary>
    public static Label createLabel ( SubjectNameField subject ) {
        // give the label some space around it so they are not squished in the layout
        Label name_label = new Label {
            Margin = new Thickness( 5, 0, 5, 0 )
        };

        // A leading asterisk marks required fields.
        if ( subject.Required ) {
            name_label.Content = "*" + subject.Label;
        }
        else {
            name_label.Content = subject.Label;
        }

        // No tooltip is set for null or empty text, so an empty one never pops up.
        if ( !string.IsNullOrEmpty( subject.Tooltip ) ) {
            name_label.ToolTip = subject.Tooltip;
        }

        return name_label;
    }

    /// <summary> Certificate signing request name field values. </summary>
    public static TextBox createBoundTextBox ( SubjectNameField subject, IValueConverter validityConverter ) {
        TextBox name_value = new TextBox {
            Margin = new Thickness( 5, 5, 10, 5 ),
            IsEnabled = subject.Editable,
            // thickness must be set to 1 or else the brush color will not change when the configured
            // fields with errors are marked
            BorderThickness = new Thickness( 1 )
        };

        // SubjectValue is written on every keystroke, not when focus is lost.
        Binding myBinding = new Binding {
            Path = new PropertyPath( "SubjectValue" ),
            Source = subject,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };

        name_value.SetBinding( TextBox.TextProperty, myBinding );

        // doesn't handle passwords
        if ( validityConverter != null ) {
            // red if string does not fit regex restrictions in xml
            Binding borderBrush = new Binding {
                Path = new PropertyPath( "ValidityFlag" ),
                Source = subject,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                Converter = validityConverter
            };

            name_value.SetBinding( TextBox.BorderBrushProperty, borderBrush );
        }

        return name_value;
    }

    /// <summary> Three standard combo boxes boilerplate code. </summary>
    public static ComboBox createBoundComboBox ( string sourceString, string selectedItemString, string editable ) {
        ComboBox comboBox = new ComboBox {
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness( 5, 5, 10, 5 ),
            IsTextSearchEnabled = true,
            // works right but can get lost-ish if window larger than 150.
            MaxDropDownHeight = 150,
            Background = SystemColors.ControlBrush
        };

        Binding binding = new Binding {
            Path = new PropertyPath( sourceString ),
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };
        comboBox.SetBinding( ItemsControl.ItemsSourceProperty, binding );

        Binding selectedItem = new Binding {
            Path = new PropertyPath( selectedItemString ),
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };
        comboBox.SetBinding( Selector.SelectedItemProperty, selectedItem );

        Binding enabled = new Binding {
            Path = new PropertyPath( editable ),
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };
        comboBox.SetBinding( ComboBox.IsEnabledProperty, enabled );
        return comboBox;
    }

    /// <summary> The country code template is a common occurrence in this dialog. </summary>
    public static DataTemplate createCountryDataTemplate () {
        // Items show as "EnglishName (Name)", so the bound items need both properties.
        FrameworkElementFactory countryPanel = new FrameworkElementFactory( typeof( StackPanel ) );
        countryPanel.SetValue( StackPanel.OrientationProperty, Orientation.Horizontal );

        FrameworkElementFactory englishName = new FrameworkElementFactory( typeof( TextBlock ) );
        englishName.SetBinding( TextBlock.TextProperty, new Binding( "EnglishName" ) );

        FrameworkElementFactory abbr = new FrameworkElementFactory( typeof( TextBlock ) );
        abbr.SetBinding( TextBlock.TextProperty, new Binding( "Name" ) );

        FrameworkElementFactory leftParen = new FrameworkElementFactory( typeof( TextBlock ) );
        leftParen.SetValue( TextBlock.TextProperty, " (" );

        FrameworkElementFactory rightParen = new FrameworkElementFactory( typeof( TextBlock ) );
        rightParen.SetValue( TextBlock.TextProperty, ")" );

        countryPanel.AppendChild( englishName );
        countryPanel.AppendChild( leftParen );
        countryPanel.AppendChild( abbr );
        countryPanel.AppendChild( rightParen );

        return new DataTemplate { VisualTree = countryPanel };
    }
}

/// <summary>
/// A helper method for showing WPF dialog windows as modal windows with the given owner.
/// </summary>
public static class DialogHelper {
    /// <summary>
    /// Blocks until the dialog closes. Clearing DataContext afterwards drops the dialog's reference
    /// to its view model.
    /// </summary>
    public static bool? ShowDialog ( Window owner, Window dialog ) {
        // Set the given window as the owner of the dialog.
        dialog.Owner = owner;

        // Show the given window as dialog.
        bool? result = dialog.ShowDialog();

        // Clear the data context reference explicitely once the dialog is done.
        dialog.DataContext = null;

        return result;
    }
}

/// <summary>
/// Dynamic UI for the full document view of log messages.
/// </summary>
class FlowDocumentScrollViewerHelper : DependencyObject {

    /// <summary>
    /// Attached property that keeps a viewer's document and an RTF string in sync in both
    /// directions.
    /// </summary>
    public static readonly DependencyProperty DocumentRTFProperty =
        DependencyProperty.RegisterAttached( "DocumentRTF", typeof( string ), typeof( FlowDocumentScrollViewerHelper ),
            new FrameworkPropertyMetadata {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = ( obj, e ) => {
                    // Attaching this property to anything other than a FlowDocumentScrollViewer
                    // throws on this cast.
                    var viewer = (FlowDocumentScrollViewer)obj;
                    var rtf = GetDocumentRTF( viewer );
                    // A fresh document is built on every value change, including values written
                    // back by the Changed handler below.
                    var doc = new FlowDocument();
                    var range = new TextRange( doc.ContentStart, doc.ContentEnd );
                    doc.FontFamily = new System.Windows.Media.FontFamily( "Segoe UI" );
                    doc.FontSize = 8;

                    if ( !string.IsNullOrWhiteSpace( rtf ) ) {
                        range.Load( new MemoryStream( Encoding.UTF8.GetBytes( rtf ) ), DataFormats.Rtf );
                    }
                    else {
                        // Placeholder RTF shown for null, empty or whitespace input.
                        string text = @"{\rtf1\ansi{\colortbl;\red0\green0\blue0;" + @"\red255\green0\blue0;\red128\green128\blue0;}" + @"\fs18 \b No selection \b0 \line}";
                        range.Load( new MemoryStream( Encoding.UTF8.GetBytes( text ) ), DataFormats.Rtf );
                    }

                    viewer.Document = doc;

                    // Subscribing after Load keeps the initial load from writing back. The
                    // document check ignores edits to a document that has since been replaced.
                    range.Changed += ( obj2, e2 ) => {
                        if ( viewer.Document == doc ) {
                            MemoryStream buffer = new MemoryStream();
                            range.Save( buffer, DataFormats.Rtf );
                            SetDocumentRTF( viewer, Encoding.UTF8.GetString( buffer.ToArray() ) );
                        }
                    };
                }
            } );

    public static string GetDocumentRTF ( DependencyObject obj ) {
        return ( string )obj.GetValue( DocumentRTFProperty );
    }

    public static void SetDocumentRTF ( DependencyObject obj, string value ) {
        obj.SetValue( DocumentRTFProperty, value );
    }
}

/// <summary>
/// Converts a utc DateTime value into a local time string.
/// </summary>
public sealed class UTCToLocalDateTimeConverter : BuddyValueConverter {
    /// <summary>
    /// Converts DateTime to common string format.
    /// </summary>
    public override object Convert ( object value, Type targetType, object parameter, CultureInfo culture ) {
        // Only DateTime values are converted, and anything else shows "Unknown time". ToLocalTime
        // treats a value of Unspecified kind as UTC and leaves a Local one unchanged.
        if ( null != value && value.GetType() == typeof( DateTime ) ) {
            DateTime dateTimeValue = ( DateTime )value;
            // this is the common format adopted for BuddyUI
            return dateTimeValue.ToLocalTime().ToString( "yyyy/MM/dd HH:mm:ss (zzz)" );
        }

        return "Unknown time";
    }
}

}
