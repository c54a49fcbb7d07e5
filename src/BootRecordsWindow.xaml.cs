/*
 * Carries the options a reader reports in its boot record and shows a list of such records in a
 * grid. Parser.ParseBootRecord fills each BootRecord from fixed character positions, and the
 * window's constructor binds the list it is given to the grid.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VendconnectTestApp
{
    public class BootRecord 
    {
        public string ReaderID { get; set; }
        public string ReaderVersion { get; set; }
        public bool ShowPIN { get; set; }
        public bool ShowBalance { get; set; }
        public bool StartDisable { get; set; }
        public bool RS232CardReader { get; set; }
        public bool PINRequired { get; set; }
        public bool PINOnly { get; set; }
        public int PINLength { get; set; }
        public bool UseTransactionNumbers { get; set; }
        public bool BirthDayEntry { get; set; }
        public bool ShortBirthDayFormat { get; set; }
        public bool AllowMDBDisable { get; set; }
        public bool SendEnableDisable { get; set; }
        public char ExtensionMode { get; set; }
    }


	/// <summary>
	/// Interaction logic for BootRecords.xaml
	/// </summary>
	public partial class BootRecordsWindow : Window
	{
		public BootRecordsWindow(List<BootRecord> bootRecords)
		{
			this.InitializeComponent();
            // The grid shows this same list. A plain List raises no change events, so records
            // added to it later appear only after the grid is refreshed.
            DGBootRecords.ItemsSource = bootRecords;

		}
	}
}
