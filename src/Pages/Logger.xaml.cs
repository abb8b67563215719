/*
 * Logs PLC register values once a second into an on-screen table and, when logging stops, writes
 * them into an Excel workbook made from an embedded template, together with a block of extra PLC
 * readings. The register list is built at construction from MainPage.sTypeSystem and the user can
 * extend it; its IsCheck flags decide which log columns are visible when logging starts. Start
 * builds the columns, picks a file name and starts a timer. Each tick reads every register through
 * PLCcl.PerformRead and appends a Protocol row. Stop calls CreateXls, which reads the lvLog rows
 * and gvLog headers back out, and then stops the timer. Connection state, paths and system
 * identifiers come from static MainPage fields, and a password box switches between two panels.
 */
namespace ZalneTor.Pages {
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Unitronics.ComDriver;
    using OfficeOpenXml;
    using OfficeOpenXml.Style;

    public partial class Logger : Page {
        /// <summary>
        /// Item source for the colRegType column, so the type picker in the register grid offers
        /// only these three operand types.
        /// </summary>
        public OperandTypes [] regTypes { get; set; }
        /// <summary>
        /// Set on each Start and used on Stop. It begins with a backslash so it can be appended
        /// directly to MainPage.sExcelPath.
        /// </summary>
        private string sFileName;
        /// <summary>
        /// Null until the first Start. A new timer is created on every Start.
        /// </summary>
        private System.Windows.Forms.Timer timerSecond = null;

        /// <summary>
        /// Shared by the register grid, the column builder, the tick handler and the export. A
        /// register's position in this list is its index into Protocol.Values and into the
        /// "Values[i]" column bindings.
        /// </summary>
        private System.Collections.Generic.List<Register> lstRegisters = new System.Collections.Generic.List<Register>();

        public Logger() {
            InitializeComponent();
            regTypes = new OperandTypes[] { OperandTypes.MI, OperandTypes.MB, OperandTypes.MF };
            colRegType.ItemsSource = regTypes;
            // Must run after InitializeComponent because it assigns dgvRegisters.ItemsSource.
            CreateRegistersList();
        }

        private void CreateRegistersList() {
            // Добавление записей в список Регистров
            lstRegisters.Clear();
            // The first five registers start checked and appear as visible log columns. Every
            // register added in either branch below starts unchecked.
            lstRegisters.Add(new Register() { IsCheck = true, Name = "SetPoint", Number = 699, Type = OperandTypes.MI });
            lstRegisters.Add(new Register() { IsCheck = true, Name = "ActualT", Number = 1, Type = OperandTypes.MI });
            lstRegisters.Add(new Register() { IsCheck = true, Name = "Stabilization", Number = 83, Type = OperandTypes.MB });
            lstRegisters.Add(new Register() { IsCheck = true, Name = "StandBy", Number = 20, Type = OperandTypes.MB });
            lstRegisters.Add(new Register() { IsCheck = true, Name = "Fault", Number = 1000, Type = OperandTypes.MB });
            // MainPage.sTypeSystem is read only here, at construction, so a later change of system
            // type does not rebuild the list.
            if (MainPage.sTypeSystem == "PowerPlus") {
                lstRegisters.Add(new Register() { IsCheck = false, Name = "StepM", Number = 1183, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "Power", Number = 1138, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "TIP", Number = 1304, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "HighS", Number = 1204, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "HeadSensor", Number = 1305, Type = OperandTypes.MI });
            }
            else {
                lstRegisters.Add(new Register() { IsCheck = false, Name = "StepM", Number = 441, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "Power", Number = 551, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "HotSide", Number = 0, Type = OperandTypes.MI });
                lstRegisters.Add(new Register() { IsCheck = false, Name = "Pressure", Number = 492, Type = OperandTypes.MI });
            }

            // Setting the source to null and then back to the list forces the grid to rebind,
            // since List<T> raises no change notifications.
            dgvRegisters.ItemsSource = null;
            dgvRegisters.ItemsSource = lstRegisters;
        }

        private void AddColumnsToLogTable() {
            // Добавление столбцов в таблицу Измерений
            lvLog.ItemsSource = null;
            // ItemCollection.Clear throws while ItemsSource is in use, so the source is nulled
            // first; this drops the rows of the previous session.
            lvLog.Items.Clear();
            gvLog.Columns.Clear();
            gvLog.Columns.Add(new GridViewColumn() { Width = 95, Header = "Date", DisplayMemberBinding = new System.Windows.Data.Binding("DateMeauserment") });
            gvLog.Columns.Add(new GridViewColumn() { Width = 90, Header = "Time", DisplayMemberBinding = new System.Windows.Data.Binding("TimeMeauserment") });
            int i = 0;
            int width = 0;
            // i counts every register, checked or not, so each "Values[i]" binding stays aligned
            // with lstRegisters. Unchecked registers get a zero-width column that is hidden but
            // still exported as a header. Example: with nine registers of which the first five are
            // checked there are 11 columns, and the list width is 5*70+200 = 550.
            foreach (Register reg in lstRegisters) {
                if (reg.IsCheck) {
                    gvLog.Columns.Add(new GridViewColumn() { Header = reg.Name, DisplayMemberBinding = new System.Windows.Data.Binding("Values[" + i.ToString() + "]"), Width = 70 });
                    width++;
                }
                else gvLog.Columns.Add(new GridViewColumn() { Header = reg.Name, DisplayMemberBinding = new System.Windows.Data.Binding("Values[" + i.ToString() + "]"), Width = 0 });
                i++;
            }
            lvLog.Width = width * 70 + 200;
        }

        private void btnStart_Click(object sender, RoutedEventArgs e) {
            try {
                // The button caption doubles as the logging state: "Start" means idle and "Stop"
                // means the timer is running.
                if (btnStart.Content.ToString() == "Start") {
                    if (MainPage.isConnected) {
                        btnStart.Content = "Stop";
                        AddColumnsToLogTable();
                        Random rnd = new Random();
                        // The name is the day in yyyyMMdd, system type, serial, "_LOG" and six
                        // random digits. Random.Next excludes its upper bound, so the number falls
                        // in 100000–999998, which keeps repeated sessions of one day apart in most
                        // cases.
                        sFileName = @"\" + DateTime.Now.ToString("yyyyMMdd") + "_" + MainPage.sTypeSystem + "_" + MainPage.sSNSystem + "_LOG" + rnd.Next(100000, 999999).ToString() + ".xlsx";
                        // A WinForms timer raises Tick on the thread that created it, here the UI
                        // thread of this click handler, so the tick handler can touch lvLog
                        // directly.
                        timerSecond = new System.Windows.Forms.Timer();
                        this.timerSecond.Tick += new System.EventHandler(this.timerSecondTick);
                        this.timerSecond.Interval = 1000;
                        this.timerSecond.Start();
                    }
                    else MessageBox.Show("Please connect");
                }
                else {
                    // The export runs before the timer is stopped. CreateXls catches its own
                    // exceptions, so a failed export still lets the lines below stop logging and
                    // reset the caption.
                    CreateXls(MainPage.sExcelPath + sFileName);
                    // Removing a freshly created delegate works because delegate equality compares
                    // target and method.
                    timerSecond.Tick -= new System.EventHandler(timerSecondTick);
                    timerSecond.Stop();
                    btnStart.Content = "Start";
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }

        public void timerSecondTick(object sender, EventArgs e) {
            try {
                // Every register is read, including unchecked ones, so each row's Values array has
                // as many entries as lstRegisters held at that tick.
                foreach (Register reg in lstRegisters) reg.ReadOut = PLCcl.PerformRead(reg.Number, reg.Type);
                // Добавление записей в таблицу Измерений
                lvLog.Items.Add(new Protocol {
                    DateMeauserment = DateTime.Now.ToString("yyyy-MM-dd"),
                    TimeMeauserment = DateTime.Now.ToString("HH:mm:ss"),
                    Values = lstRegisters.Select(r => r.ReadOut).ToArray() // Array of values
                });
                // Selecting the new last row and scrolling to it keeps the newest reading in view.
                lvLog.SelectedIndex = lvLog.Items.Count - 1;
                lvLog.ScrollIntoView(lvLog.SelectedItem);
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }

        /// <summary>
        /// Copies the template to fileName and opens it. It fills header cells and a
        /// system-specific block from direct PLC reads, writes the logged table starting at column
        /// J, and saves with a password.
        /// </summary>
        public void CreateXls(string fileName) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                // WriteAllBytes overwrites any existing file, so each export starts from a clean
                // template copy.
                System.IO.File.WriteAllBytes(fileName, Properties.Resources.template);
                using (ExcelPackage pck = new ExcelPackage(new System.IO.FileInfo(fileName))) {
                    ExcelWorksheet ws = pck.Workbook.Worksheets[1];
                    ws.Cells["B1"].Value = MainPage.sSNSystem;
                    ws.Cells["B2"].Value = MainPage.sIPSystem;
                    ws.Cells["B3"].Value = DateTime.Now.ToShortDateString();
                    ws.Cells["B4"].Value = MainPage.sTypeSystem;
                    ws.Cells["E1"].Value = PLCcl.PerformRead(70, OperandTypes.MI);
                    // All eight readings are scaled by 10 as doubles. If any conversion throws,
                    // the catch rewrites all eight as raw values, so the block is either fully
                    // scaled or fully raw.
                    try {
                        ws.Cells["E2"].Value = Convert.ToDouble(PLCcl.PerformRead(136, OperandTypes.MI)) * 10;
                        ws.Cells["F2"].Value = Convert.ToDouble(PLCcl.PerformRead(209, OperandTypes.MI)) * 10;
                        ws.Cells["G2"].Value = Convert.ToDouble(PLCcl.PerformRead(196, OperandTypes.MI)) * 10;
                        ws.Cells["H2"].Value = Convert.ToDouble(PLCcl.PerformRead(211, OperandTypes.MI)) * 10;
                        ws.Cells["E3"].Value = Convert.ToDouble(PLCcl.PerformRead(136, OperandTypes.MI)) * 10;
                        ws.Cells["F3"].Value = Convert.ToDouble(PLCcl.PerformRead(214, OperandTypes.MI)) * 10;
                        ws.Cells["G3"].Value = Convert.ToDouble(PLCcl.PerformRead(196, OperandTypes.MI)) * 10;
                        ws.Cells["H3"].Value = Convert.ToDouble(PLCcl.PerformRead(199, OperandTypes.MI)) * 10;
                    }
                    catch {
                        // In the fallback each register is read again from the PLC, so these
                        // values can differ from the ones tried above.
                        ws.Cells["E2"].Value = PLCcl.PerformRead(136, OperandTypes.MI);
                        ws.Cells["F2"].Value = PLCcl.PerformRead(209, OperandTypes.MI);
                        ws.Cells["G2"].Value = PLCcl.PerformRead(196, OperandTypes.MI);
                        ws.Cells["H2"].Value = PLCcl.PerformRead(211, OperandTypes.MI);
                        ws.Cells["E3"].Value = PLCcl.PerformRead(136, OperandTypes.MI);
                        ws.Cells["F3"].Value = PLCcl.PerformRead(214, OperandTypes.MI);
                        ws.Cells["G3"].Value = PLCcl.PerformRead(196, OperandTypes.MI);
                        ws.Cells["H3"].Value = PLCcl.PerformRead(199, OperandTypes.MI);
                    }
                    // Headers go in row 1 from column 10 (J). Date and Time land in J and K and
                    // register headers from L, which matches the data columns written below.
                    for (int j = 0; j < gvLog.Columns.Count; j++) ws.Cells[1, j + 10].Value = gvLog.Columns[j].Header;
                    int line = 2;
                    foreach (Protocol t in lvLog.Items) {
                        // Each row is tried as doubles first. If, say, the third value fails to
                        // convert, the catch rewrites the whole row raw, including the two values
                        // already written as doubles.
                        try {
                            ws.Cells[line, 10].Value = t.DateMeauserment;
                            ws.Cells[line, 11].Value = t.TimeMeauserment;
                            for (int j = 0; j < t.Values.Length; j++) ws.Cells[line, j + 12].Value = Convert.ToDouble(t.Values[j]);
                        }
                        catch {
                            ws.Cells[line, 10].Value = t.DateMeauserment;
                            ws.Cells[line, 11].Value = t.TimeMeauserment;
                            for (int j = 0; j < t.Values.Length; j++) ws.Cells[line, j + 12].Value = t.Values[j];
                        }
                        // Data rows start at row 2, directly under the headers.
                        line++;
                    }

                    // The three branches share the C7–C16 cells but differ in which addresses they
                    // read and which template rows they keep, relabel or clear.
                    if (MainPage.sTypeSystem == "FlexTC") {
                        ws.Cells["C7"].Value = PLCcl.PerformRead(501, OperandTypes.MI);
                        ws.Cells["C8"].Value = PLCcl.PerformRead(502, OperandTypes.MI);
                        ws.Cells["C9"].Value = PLCcl.PerformRead(503, OperandTypes.MI);
                        ws.Cells["C10"].Value = PLCcl.PerformRead(9, OperandTypes.MB);
                        ws.Cells["C11"].Value = PLCcl.PerformRead(555, OperandTypes.MI);
                        ws.Cells["C12"].Value = PLCcl.PerformRead(557, OperandTypes.MI);
                        ws.Cells["C15"].Value = PLCcl.PerformRead(129, OperandTypes.MI);
                        ws.Cells["C16"].Value = PLCcl.PerformRead(128, OperandTypes.MI);
                        ws.Cells["C17"].Value = PLCcl.PerformRead(330, OperandTypes.MB);
                        // Clears A18:C47, the rows the other two branches fill, so the template
                        // labels there are dropped for this system type.
                        ws.Cells[18, 1, 47, 3].Clear();
                    }
                    else {
                        if (MainPage.sTypeSystem == "MaxTC") {
                            ws.Cells["C7"].Value = PLCcl.PerformRead(501, OperandTypes.MI);
                            ws.Cells["C8"].Value = PLCcl.PerformRead(502, OperandTypes.MI);
                            ws.Cells["C9"].Value = PLCcl.PerformRead(503, OperandTypes.MI);
                            ws.Cells["C10"].Value = PLCcl.PerformRead(9, OperandTypes.MB);
                            ws.Cells["C11"].Value = PLCcl.PerformRead(555, OperandTypes.MI);
                            ws.Cells["C12"].Value = PLCcl.PerformRead(557, OperandTypes.MI);
                            ws.Cells["C15"].Value = PLCcl.PerformRead(129, OperandTypes.MI);
                            ws.Cells["C16"].Value = PLCcl.PerformRead(128, OperandTypes.MI);
                            // Overwrites the template label in A17 so it names the register
                            // actually read into C17.
                            ws.Cells["A17"].Value = "MB334";
                            ws.Cells["C17"].Value = PLCcl.PerformRead(334, OperandTypes.MB);
                            ws.Cells["C18"].Value = PLCcl.PerformRead(308, OperandTypes.MB);
                            ws.Cells["C19"].Value = PLCcl.PerformRead(606, OperandTypes.MI);
                            ws.Cells["C20"].Value = PLCcl.PerformRead(307, OperandTypes.MB);
                            ws.Cells["C21"].Value = PLCcl.PerformRead(889, OperandTypes.MB);
                            ws.Cells["B23"].Value = PLCcl.PerformRead(900, OperandTypes.MI);
                            ws.Cells["B24"].Value = PLCcl.PerformRead(901, OperandTypes.MI);
                            ws.Cells["B25"].Value = PLCcl.PerformRead(902, OperandTypes.MI);
                            ws.Cells["B26"].Value = PLCcl.PerformRead(903, OperandTypes.MI);
                            ws.Cells["B27"].Value = PLCcl.PerformRead(904, OperandTypes.MI);
                            ws.Cells["B28"].Value = PLCcl.PerformRead(905, OperandTypes.MI);
                            ws.Cells["B29"].Value = PLCcl.PerformRead(906, OperandTypes.MI);
                            ws.Cells["B30"].Value = PLCcl.PerformRead(910, OperandTypes.MI);
                            ws.Cells["B31"].Value = PLCcl.PerformRead(911, OperandTypes.MI);
                            ws.Cells["B32"].Value = PLCcl.PerformRead(912, OperandTypes.MI);
                            ws.Cells["B33"].Value = PLCcl.PerformRead(913, OperandTypes.MI);
                            ws.Cells["B34"].Value = PLCcl.PerformRead(914, OperandTypes.MI);
                            ws.Cells["B35"].Value = PLCcl.PerformRead(915, OperandTypes.MI);
                            ws.Cells["B36"].Value = PLCcl.PerformRead(916, OperandTypes.MI);
                            ws.Cells["C39"].Value = PLCcl.PerformRead(313, OperandTypes.MB);
                            ws.Cells["C40"].Value = PLCcl.PerformRead(314, OperandTypes.MB);
                            ws.Cells["C41"].Value = PLCcl.PerformRead(608, OperandTypes.MI);
                            ws.Cells["C42"].Value = PLCcl.PerformRead(441, OperandTypes.MI);
                            ws.Cells["C43"].Value = PLCcl.PerformRead(288, OperandTypes.MB);
                            ws.Cells["C44"].Value = PLCcl.PerformRead(287, OperandTypes.MB);
                            ws.Cells["C45"].Value = PLCcl.PerformRead(691, OperandTypes.MI);
                            ws.Cells["C46"].Value = PLCcl.PerformRead(689, OperandTypes.MI);
                            ws.Cells["C47"].Value = PLCcl.PerformRead(690, OperandTypes.MI);
                        }
                        else {
                            // For any other system type, the rows whose source addresses differ
                            // are relabelled in column A before being filled.
                            ws.Cells["A7"].Value = "MI1080";
                            ws.Cells["A8"].Value = "MI1081";
                            ws.Cells["A9"].Value = "MI1082";
                            ws.Cells["C7"].Value = PLCcl.PerformRead(1080, OperandTypes.MI);
                            ws.Cells["C8"].Value = PLCcl.PerformRead(1081, OperandTypes.MI);
                            ws.Cells["C9"].Value = PLCcl.PerformRead(1082, OperandTypes.MI);
                            ws.Cells["C10"].Value = PLCcl.PerformRead(9, OperandTypes.MB);
                            ws.Cells["C11"].Value = PLCcl.PerformRead(555, OperandTypes.MI);
                            ws.Cells["C12"].Value = PLCcl.PerformRead(557, OperandTypes.MI);
                            ws.Cells["C15"].Value = PLCcl.PerformRead(129, OperandTypes.MI);
                            ws.Cells["C16"].Value = PLCcl.PerformRead(128, OperandTypes.MI);
                            ws.Cells["A17"].Value = "MB334";
                            ws.Cells["C17"].Value = PLCcl.PerformRead(334, OperandTypes.MB);
                            // Clears A18:C21 here and, further down, rows 39–40 and 46; this
                            // branch has no readings for those rows.
                            ws.Cells[18, 1, 21, 3].Clear();
                            ws.Cells["B23"].Value = PLCcl.PerformRead(900, OperandTypes.MI);
                            ws.Cells["B24"].Value = PLCcl.PerformRead(901, OperandTypes.MI);
                            ws.Cells["B25"].Value = PLCcl.PerformRead(902, OperandTypes.MI);
                            ws.Cells["B26"].Value = PLCcl.PerformRead(903, OperandTypes.MI);
                            ws.Cells["B27"].Value = PLCcl.PerformRead(904, OperandTypes.MI);
                            ws.Cells["B28"].Value = PLCcl.PerformRead(905, OperandTypes.MI);
                            ws.Cells["B29"].Value = PLCcl.PerformRead(906, OperandTypes.MI);
                            ws.Cells["B30"].Value = PLCcl.PerformRead(910, OperandTypes.MI);
                            ws.Cells["B31"].Value = PLCcl.PerformRead(911, OperandTypes.MI);
                            ws.Cells["B32"].Value = PLCcl.PerformRead(912, OperandTypes.MI);
                            ws.Cells["B33"].Value = PLCcl.PerformRead(913, OperandTypes.MI);
                            ws.Cells["B34"].Value = PLCcl.PerformRead(914, OperandTypes.MI);
                            ws.Cells["B35"].Value = PLCcl.PerformRead(915, OperandTypes.MI);
                            ws.Cells["B36"].Value = PLCcl.PerformRead(916, OperandTypes.MI);
                            ws.Cells[39, 1, 40, 3].Clear();
                            ws.Cells[46, 1, 46, 3].Clear();
                            ws.Cells["A41"].Value = "MI1200";
                            ws.Cells["C41"].Value = PLCcl.PerformRead(1200, OperandTypes.MI);
                            ws.Cells["A42"].Value = "MI1183";
                            ws.Cells["C42"].Value = PLCcl.PerformRead(1183, OperandTypes.MI);
                            ws.Cells["A43"].Value = "MB425";
                            ws.Cells["C43"].Value = PLCcl.PerformRead(425, OperandTypes.MB);
                            ws.Cells["A44"].Value = "MB424";
                            ws.Cells["C44"].Value = PLCcl.PerformRead(424, OperandTypes.MB);
                            ws.Cells["A45"].Value = "MI1203";
                            ws.Cells["C45"].Value = PLCcl.PerformRead(1203, OperandTypes.MI);
                            ws.Cells["A47"].Value = "MI1204";
                            ws.Cells["C47"].Value = PLCcl.PerformRead(1204, OperandTypes.MI);
                        }
                    }

                    // EPPlus's Save(string) encrypts the package with the given password and
                    // writes it back to the file opened above.
                    pck.Save("PASSWORD_PLACEHOLDER");
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
            // Placed after the catch so the wait cursor is reset whether the export succeeded or
            // failed.
            Mouse.OverrideCursor = null;
        }

        private void btnAddRegister_Click(object sender, RoutedEventArgs e) {
            // The new register starts checked with type MI and no name; it appears as a log column
            // only from the next Start. Items.Refresh is needed because the list raises no change
            // notifications.
            lstRegisters.Add(new Register() { IsCheck = true, Type = OperandTypes.MI });
            dgvRegisters.Items.Refresh();
        }

        private void btnCheckPassword_Click(object sender, RoutedEventArgs e) {
            // On a mismatch nothing happens and the entered text stays in the box; on a match the
            // box is cleared.
            if (txtPwd.Password == "PASSWORD_PLACEHOLDER") {
                spnlIndicators.Visibility = Visibility.Visible;
                spnlSetPassword.Visibility = Visibility.Collapsed;
                txtPwd.Clear();
            }
        }

        /// <summary>
        /// Reverses the panel switch made by btnCheckPassword_Click.
        /// </summary>
        private void btnHideRegisters_Click(object sender, RoutedEventArgs e) {
            spnlIndicators.Visibility = Visibility.Collapsed;
            spnlSetPassword.Visibility = Visibility.Visible;
        }
    }
}
