/*
 * Runs a temperature-cycling diagnostic on a controller through PerformRead and PerformWrite,
 * records timings and readings for each step in a grid, and saves a workbook built from an
 * embedded template. The constructor picks the step list and pass ranges from
 * MainPage.sTypeSystem. The Start click connects, copies the check-box choices into flags, starts
 * a one-second display timer and launches Stepper on a background thread. Stepper runs the
 * selected tests, which block in polling helpers with minute timeouts, and hands list and grid
 * updates to the UI thread through Dispatcher.Invoke. Stop aborts that thread, writes the
 * registers back, saves the workbook and disconnects; a run that finishes saves, stops the timer
 * and disconnects at the end of Stepper.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Unitronics.ComDriver;
using static ZalneTor.PLCcl;
using static ZalneTor.Properties.Resources;
using static System.Convert;
using static System.IO.File;
using static System.String;
using static System.Windows.Visibility;
using Timer = System.Windows.Forms.Timer;

namespace ZalneTor.Pages
{
    /// <summary>
    /// Interaction logic for Diagnostic.xaml
    /// </summary>
    public partial class Diagnostic
    {
        /// <summary>
        /// Fresh MainPage built on each Start click; its text boxes supply the IP, serial and
        /// output path that CreateXls and the Stop branch read later.
        /// </summary>
        private MainPage mp;
        /// <summary>
        /// File name with a leading backslash, built on Start and appended to a folder path when
        /// the workbook is saved.
        /// </summary>
        private string sFileName;
        private Timer timerSecond;
        /// <summary>
        /// Worker running Stepper, kept so the Stop click can abort it.
        /// </summary>
        private Thread threadDiagnostic;
        /// <summary>
        /// Measures the elapsed time of the whole run, shown by timerSecondTick.
        /// </summary>
        private Stopwatch swCounter;
        /// <summary>
        /// Run choices copied from the check boxes on Start and read by Stepper on the worker
        /// thread.
        /// </summary>
        private bool isCheckTec;
        private bool isCheckSystem;
        private bool isCheckFull;
        /// <summary>
        /// Keyed by target temperature; each array holds three inclusive min/max pairs: indices 0-1
        /// hot side, 2-3 power, 4-5 pressure, checked in FullTest.
        /// </summary>
        private Dictionary<double, double[]> dictionaryCriterions;

        public Diagnostic()
        {
            InitializeComponent();    
            
            swCounter = new Stopwatch();            
            dictionaryCriterions = new Dictionary<double, double[]>();

            // FlexTC gets a three-step cycle 25→125→0→-40; every other type gets 25→155→-65. A
            // step's ToTemperature must equal a criterion key exactly for FullTest to grade hot
            // side, power and pressure.
            if (MainPage.sTypeSystem == "FlexTC")
            {
                spFlex.Visibility = Visible;
                dgvDiagnostic.Items.Clear();
                dgvDiagnostic.Items.Add(new DiagStep { FromTemperature = "25", ToTemperature = 125, ReachTime = new TimeSpan(), StabTime = new TimeSpan(), TotalTime = new TimeSpan() });
                dgvDiagnostic.Items.Add(new DiagStep { FromTemperature = "125", ToTemperature = 0, ReachTime = new TimeSpan(), StabTime = new TimeSpan(), TotalTime = new TimeSpan() });
                dgvDiagnostic.Items.Add(new DiagStep { FromTemperature = "0", ToTemperature = -40, ReachTime = new TimeSpan(), StabTime = new TimeSpan(), TotalTime = new TimeSpan() });
                
                dictionaryCriterions.Clear();
                // The pressure range here is -1..1, so FlexTC pressure samples must stay within ±1
                // to pass. Example at 125: hot side 88 passes, but power min 70 with max 80 fails
                // because 80 exceeds 78.
                dictionaryCriterions.Add(125, new double[] { 87.0, 89.0, 67.0, 78.0, -1, 1 });
                dictionaryCriterions.Add(0, new double[] { -6.0, -4.0, -1.0, 1.0, -1, 1 });
                dictionaryCriterions.Add(-40, new double[] { -25.0, -23.0, -1.0, 1.0, -1, 1 });
            }
            else
            {
                dgvDiagnostic.Items.Clear();
                dgvDiagnostic.Items.Add(new DiagStep { FromTemperature = "25", ToTemperature = 155, ReachTime = new TimeSpan(), StabTime = new TimeSpan(), TotalTime = new TimeSpan() });
                dgvDiagnostic.Items.Add(new DiagStep { FromTemperature = "155", ToTemperature = -65, ReachTime = new TimeSpan(), StabTime = new TimeSpan(), TotalTime = new TimeSpan() });
                dgvDiagnostic.Visibility = Visible;

                dictionaryCriterions.Clear();
                // Example at 155: hot side 109 passes (108..110); power samples spanning 60..70
                // fail because 70 exceeds 69; pressure 650..700 passes within 600..720.
                dictionaryCriterions.Add(155, new double[] { 108.0, 110.0, 58.0, 69.0, 600, 720 });
                dictionaryCriterions.Add(-65, new double[] { -71.0, -69.0, 9.0, 12.0, 600, 720 });
            }

        }

        /// <summary>
        /// Selects and scrolls to the last status line, wrapped in Dispatcher.Invoke so Stepper can
        /// call it from the worker thread.
        /// </summary>
        private void scrollToEnd()
        {
            Dispatcher.Invoke(() =>
            {
                lstStatus.SelectedIndex = lstStatus.Items.Count - 1;
                lstStatus.ScrollIntoView(lstStatus.SelectedItem);
            });
        }

        /// <summary>
        /// Worker-thread body. It writes fixed values to a set of MI and MB registers, then runs
        /// the selected phases in order (TEC, system, then full for FlexTC; FullTest alone for
        /// other types). It then returns the setpoint to 25 and ends the run: saves the workbook,
        /// logs completion, stops the counter and timer, resets the button and disconnects.
        /// </summary>
        public void Stepper()
        {
            PerformWrite(65, OperandTypes.MI, 3);
            PerformWrite(313, OperandTypes.MI, 30);
            PerformWrite(5, OperandTypes.MB, 1);
            PerformWrite(700, OperandTypes.MB, 1);
            PerformWrite(59, OperandTypes.MB, 1);
            PerformWrite(74, OperandTypes.MB, 0);
            PerformWrite(130, OperandTypes.MB, 0);
            PerformWrite(131, OperandTypes.MB, 0);
            PerformWrite(27, OperandTypes.MB, 0);
            PerformWrite(20, OperandTypes.MB, 0);

            // One stopwatch reused by each timed phase through Reset and Start.
            var reachTime = new Stopwatch();

            if (MainPage.sTypeSystem == "FlexTC")
            {
                if (isCheckTec)
                {
                    while (PerformRead(699, OperandTypes.MI) != "25") PerformWrite(699, OperandTypes.MI, 250);
                    // Before each timed phase, register 699 is rewritten with 250 until it reads
                    // back as "25". The code then waits up to 10 minutes for MB 83 to read 1, and
                    // up to 10 minutes for register 0 to reach 20 or more; a timeout lets the
                    // phase continue.
                    Stabilization(10);
                    WaitingForRegister(10, 0, 20);

                    // MB 5 and 59 are cleared for the timed phase and set back to 1 after it,
                    // bracketing the plunger measurement.
                    PerformWrite(5, OperandTypes.MB, 0);
                    PerformWrite(59, OperandTypes.MB, 0);
                    reachTime.Reset();
                    reachTime.Start();
                    while (PerformRead(699, OperandTypes.MI) != "85") PerformWrite(699, OperandTypes.MI, 850);
                    // Plunger time runs from the setpoint change to 850 until register 1 reaches
                    // 80 or 10 minutes pass, so a timeout still logs about ten minutes.
                    WaitingForRegister(10, 1, 80);
                    reachTime.Stop();
                    Dispatcher.Invoke(() =>
                    {
                        lstStatus.Items.Add("Plunger time: " + reachTime.Elapsed.ToString(@"hh\:mm\:ss"));
                    });
                    scrollToEnd();
                    PerformWrite(5, OperandTypes.MB, 1);
                    PerformWrite(59, OperandTypes.MB, 1);
                }

                if (isCheckSystem)
                {
                    while (PerformRead(699, OperandTypes.MI) != "25") PerformWrite(699, OperandTypes.MI, 250);
                    Stabilization(10);
                    WaitingForRegister(10, 0, 20);

                    // Cooling phase: MB 700 and 59 are cleared and the setpoint goes to -400. Time
                    // is taken until register 0 falls to -20 or below, with a 5-minute limit; the
                    // negative target takes the falling branch of WaitingForRegister.
                    PerformWrite(700, OperandTypes.MB, 0);
                    PerformWrite(59, OperandTypes.MB, 0);
                    reachTime.Reset();
                    reachTime.Start();
                    while (PerformRead(699, OperandTypes.MI) != "-40") PerformWrite(699, OperandTypes.MI, -400);
                    WaitingForRegister(5, 0, -20);
                    reachTime.Stop();
                    Dispatcher.Invoke(() =>
                    {
                        lstStatus.Items.Add("Cooling time: " + reachTime.Elapsed.ToString(@"hh\:mm\:ss"));
                    });
                    scrollToEnd();
                    PerformWrite(700, OperandTypes.MB, 1);
                    PerformWrite(59, OperandTypes.MB, 1);

                    while (PerformRead(699, OperandTypes.MI) != "25") PerformWrite(699, OperandTypes.MI, 250);
                    Stabilization(10);
                    WaitingForRegister(10, 0, 20);

                    // Heating clears only MB 5; writing 1250 is repeated until the readback is
                    // "125".
                    PerformWrite(5, OperandTypes.MB, 0);
                    reachTime.Reset();
                    reachTime.Start();
                    while (PerformRead(699, OperandTypes.MI) != "125") PerformWrite(699, OperandTypes.MI, 1250);

                    // Heating is judged by a rise of 15 in register 0 from its reading here, not
                    // by an absolute value. A start reading of 22 waits until 37 or more, polling
                    // every 500 ms for at most 10 minutes.
                    var counterStart = ToDouble(PerformRead(0, OperandTypes.MI));
                    var counterPlus = counterStart + 15;

                    var maximumCounterTime = DateTime.Now.AddMinutes(10);

                    while (ToDouble(PerformRead(0, OperandTypes.MI)) < counterPlus)
                    {
                        Thread.Sleep(500);
                        if (maximumCounterTime < DateTime.Now)
                        {
                            break;
                        }
                    }

                    reachTime.Stop();
                    Dispatcher.Invoke(() =>
                    {
                        lstStatus.Items.Add("Heating time: " + reachTime.Elapsed.ToString(@"hh\:mm\:ss"));
                    });
                    scrollToEnd();
                    PerformWrite(5, OperandTypes.MB, 1);
                }

                if (isCheckFull) FullTest(551, 492, 0);

            }
            else
            {
                // Non-FlexTC types run only the step table. MaxTC passes the same power, pressure
                // and hot-side register numbers as FlexTC (551, 492, 0); any other type uses 853,
                // 1138 and 1259.
                if (MainPage.sTypeSystem == "MaxTC")
                    FullTest(551, 492, 0);
                else
                    FullTest(853, 1138, 1259);
            }

            while (PerformRead(699, OperandTypes.MI) != "25") PerformWrite(699, OperandTypes.MI, 250);
            Dispatcher.Invoke(() =>
            {
                // The workbook is written inside Dispatcher.Invoke because CreateXls reads grid
                // columns and sets the mouse cursor. This path uses MainPage.sExcelPath, while the
                // Stop branch uses the path text box.
                CreateXls(MainPage.sExcelPath + sFileName);
                lstStatus.Items.Add("Testing finished " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                dgvDiagnostic.Items.Refresh();

            });
            scrollToEnd();
            swCounter.Stop();
            // Removing with a new delegate instance works because delegate equality compares
            // target and method.
            timerSecond.Tick -= new EventHandler(timerSecondTick);
            timerSecond.Stop();
            Dispatcher.Invoke(() =>
            {
                btnDiadnostic.Content = "Start";
            });
            Disconnect();
        }

        public string WaitingForRegister(int maxtime, ushort numberRegister, double WaitingValue)
        {
            var maximumCounterTime = DateTime.Now.AddMinutes(maxtime);

            if (WaitingValue > 0)
            {
                while (ToDouble(PerformRead(numberRegister, OperandTypes.MI)) < WaitingValue)
                {
                    Thread.Sleep(800);
                    if (maximumCounterTime < DateTime.Now)
                        return "Fail";
                }
            }
            else
            {
                while (ToDouble(PerformRead(numberRegister, OperandTypes.MI)) > WaitingValue)
                {
                    Thread.Sleep(800);
                    if (maximumCounterTime < DateTime.Now)
                        return "Fail";
                }
            }

            return "Pass";
        }

        /// <summary>
        /// Samples one MI register 30 times, 200 ms apart (about six seconds plus read time), so
        /// FullTest can take the min and max of the spread.
        /// </summary>
        public double[] RegisterValues(ushort regNumber)
        {
            var temp = new double[30];

            for (int loop = 0; loop < temp.Length; loop++)
            {
                temp[loop] = ToDouble(PerformRead(regNumber, OperandTypes.MI));

                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(200);
            }
            return temp;
        }

        /// <summary>
        /// Runs the grid steps in order. For each step it sets register 699 to ten times the
        /// target, then times Reaching (register 1 within ±0.3 of target) and Stabilization (MB 83
        /// = 1, 5-minute limit). It stores the readings and elapsed times, samples power and
        /// pressure, grades them against dictionaryCriterions and refreshes the grid.
        /// </summary>
        public void FullTest(ushort powerNumber, ushort presssureNumber, ushort hotsideNumber)
        {

            while (PerformRead(699, OperandTypes.MI) != "25") PerformWrite(699, OperandTypes.MI, 250);
            // Before the steps it waits up to 15 minutes for MB 83 to read 1 at 25; on timeout it
            // proceeds anyway.
            var maximumCounterTime = DateTime.Now.AddMinutes(15);
            while (PerformRead(83, OperandTypes.MB) != "1")
            {
                Thread.Sleep(800);
                if (maximumCounterTime < DateTime.Now) break;
            }
            foreach (DiagStep tempValue in dgvDiagnostic.Items)
            {
                while (PerformRead(699, OperandTypes.MI) != tempValue.ToTemperature.ToString()) PerformWrite(699, OperandTypes.MI, tempValue.ToTemperature * 10);
                Dispatcher.Invoke(() =>
                {
                    lstStatus.Items.Add("SP: " + tempValue.ToTemperature.ToString());
                });
                scrollToEnd();
                var reachTime = new Stopwatch();
                reachTime.Start();
                // A ±0.3 band: target -65 passes once register 1 reads between -65.3 and -64.7.
                tempValue.PassFailReachTime = Reaching(tempValue.ToTemperature - 0.3, tempValue.ToTemperature + 0.3);
                reachTime.Stop();
                tempValue.ColdSideReach = PerformRead(1, OperandTypes.MI);
                tempValue.ReachTime = reachTime.Elapsed;

                var stabTime = new Stopwatch();
                stabTime.Start();
                tempValue.PassFailStabTime = Stabilization(5);
                stabTime.Stop();
                tempValue.ActualTemperature = PerformRead(1, OperandTypes.MI);
                tempValue.StabTime = stabTime.Elapsed;

                // TotalTime leaves out the time RegisterValues spends sampling.
                tempValue.TotalTime = tempValue.ReachTime + tempValue.StabTime;

                var powerValues = RegisterValues(powerNumber);
                var presssureValues = RegisterValues(presssureNumber);

                // Hot side is a single read, while power and pressure are ranges over 30 samples.
                tempValue.HotSide = ToDouble(PerformRead(hotsideNumber, OperandTypes.MI));
                tempValue.PowerMin = powerValues.Min();
                tempValue.PowerMax = powerValues.Max();
                tempValue.PressureMin = presssureValues.Min();
                tempValue.PressureMax = presssureValues.Max();

                // A step whose target has no criterion leaves its hot-side, power and pressure
                // verdicts as they were (null on a first run). Both the minimum and the maximum
                // sample must lie in the inclusive range.
                if (dictionaryCriterions.ContainsKey(tempValue.ToTemperature))
                {
                    if (tempValue.HotSide >= dictionaryCriterions[tempValue.ToTemperature][0] && tempValue.HotSide <= dictionaryCriterions[tempValue.ToTemperature][1]) tempValue.PassFailHotSide = "Pass"; else tempValue.PassFailHotSide = "Fail";
                    if (tempValue.PowerMin >= dictionaryCriterions[tempValue.ToTemperature][2] && tempValue.PowerMin <= dictionaryCriterions[tempValue.ToTemperature][3] && tempValue.PowerMax >= dictionaryCriterions[tempValue.ToTemperature][2] && tempValue.PowerMax <= dictionaryCriterions[tempValue.ToTemperature][3]) tempValue.PassFailPower = "Pass"; else tempValue.PassFailPower = "Fail";
                    if (tempValue.PressureMin >= dictionaryCriterions[tempValue.ToTemperature][4] && tempValue.PressureMin <= dictionaryCriterions[tempValue.ToTemperature][5] && tempValue.PressureMax >= dictionaryCriterions[tempValue.ToTemperature][4] && tempValue.PressureMax <= dictionaryCriterions[tempValue.ToTemperature][5]) tempValue.PassFailPressure = "Pass"; else tempValue.PassFailPressure = "Fail";
                }

                // Result is "Pass" only when all five checks equal "Pass"; an exception message
                // returned by Reaching or Stabilization counts as failure.
                if (tempValue.PassFailReachTime == "Pass" && tempValue.PassFailStabTime == "Pass" && tempValue.PassFailHotSide == "Pass" && tempValue.PassFailPower == "Pass" && tempValue.PassFailPressure == "Pass")
                    tempValue.Result = "Pass";
                else
                    tempValue.Result = "Fail";

                Dispatcher.Invoke(() =>
                {
                    dgvDiagnostic.Items.Refresh();
                });
            }
        }

        /// <summary>
        /// Fires each second on the WinForms timer. "hh" shows only the hours component, so days
        /// beyond 24 hours are not displayed.
        /// </summary>
        public void timerSecondTick(object sender, EventArgs e)
        {
            txtCounter.Text = swCounter.Elapsed.ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Checking full test also ticks both sub-tests and shows the grid; unchecking clears both
        /// and hides it.
        /// </summary>
        private void checkFullTest_Checked(object sender, RoutedEventArgs e)
        {
            dgvDiagnostic.Visibility = Visible;
            checkTECtest.IsChecked = true;
            checkSystemTest.IsChecked = true;
        }

        private void checkFullTest_Unchecked(object sender, RoutedEventArgs e)
        {
            dgvDiagnostic.Visibility = Hidden;
            checkTECtest.IsChecked = false;
            checkSystemTest.IsChecked = false;
        }

        /// <summary>
        /// Toggles on the button caption. "Start" validates the MainPage fields, connects and
        /// launches Stepper; any other caption stops the run. Exceptions from either branch are
        /// shown in a message box.
        /// </summary>
        private void btnDiadnostic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (btnDiadnostic.Content.ToString() == "Start")
                {
                    mp = new MainPage();

                    if (mp.txtPath.Text == Empty | mp.txtIP.Text == Empty | mp.txtSerialSystem.Text == Empty)
                        MessageBox.Show("Please fill in the all fields");
                    else
                    {
                        // The run starts only when Connect returns something other than 1.
                        if (Connect(mp.txtIP.Text) != 1)
                        {
                            // Flags are cleared before being set from the check boxes, so choices
                            // from a previous run do not carry over.
                            isCheckTec = false;
                            isCheckSystem = false;
                            isCheckFull = false;
                            btnDiadnostic.Content = "Stop";
                            // Log columns 10 and 11 are renamed per system type; CreateXls copies
                            // these headers into the workbook.
                            if (MainPage.sTypeSystem == "PowerPlus")
                            {
                                logDiagnostic.Columns[10].Header = "Step23";
                                logDiagnostic.Columns[11].Header = "Step404";
                            }
                            else
                            {
                                logDiagnostic.Columns[10].Header = "StepM";
                                logDiagnostic.Columns[11].Header = "PowerOut";
                            }
                            Random rnd = new Random();
                            logDiagnostic.Items.Clear();
                            // Name pattern \date_type_serial_DIA<n>.xlsx, with n from 1 to 9998
                            // because Random.Next excludes its upper bound.
                            sFileName = "\\" + DateTime.Now.ToString("yyyyMMdd") + "_" + MainPage.sTypeSystem + "_" + mp.txtSerialSystem.Text + "_DIA" + rnd.Next(1, 9999).ToString() + ".xlsx";
                            lstStatus.Items.Clear();
                            lstStatus.Items.Add("Testing started " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            lstStatus.Items.Add("Test in progress. Please wait...");
                            scrollToEnd();
                            swCounter.Reset();
                            swCounter.Start();
                            // A new timer per run; its Tick handler runs on the UI thread, so it
                            // can set txtCounter directly.
                            timerSecond = new Timer();
                            timerSecond.Tick += new EventHandler(timerSecondTick);
                            timerSecond.Interval = 1000;
                            timerSecond.Start();
                            if (checkTECtest.IsChecked == true) isCheckTec = true;
                            if (checkSystemTest.IsChecked == true) isCheckSystem = true;
                            if (checkFullTest.IsChecked == true) isCheckFull = true;
                            threadDiagnostic = new Thread(Stepper);
                            threadDiagnostic.IsBackground = true;
                            threadDiagnostic.Start();
                        }
                    }
                }
                else
                {
                    // Stop aborts the worker mid-phase, then writes MB 700, 59 and 74 to 1 and the
                    // setpoint to 250 before saving the partial results.
                    threadDiagnostic.Abort();
                    swCounter.Stop();
                    PerformWrite(700, OperandTypes.MB, 1);
                    PerformWrite(59, OperandTypes.MB, 1);
                    PerformWrite(74, OperandTypes.MB, 1);
                    PerformWrite(699, OperandTypes.MI, 250);
                    CreateXls(mp.txtPath.Text + sFileName);
                    lstStatus.Items.Add("Testing stoped " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    scrollToEnd();
                    timerSecond.Tick -= new EventHandler(timerSecondTick);
                    timerSecond.Stop();
                    btnDiadnostic.Content = "Start";
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Polls register 1 every 500 ms until it lies inside [minvalue, maxvalue] and returns
        /// "Pass", or returns "Fail" after 15 minutes. Any exception, such as an unparsable read,
        /// comes back as its message.
        /// </summary>
        public string Reaching(double minvalue, double maxvalue)
        {
            try
            {
                var maximumCounterTime = DateTime.Now.AddMinutes(15);
                var tempValue = ToDouble(PerformRead(1, OperandTypes.MI));
                while (tempValue < minvalue | tempValue > maxvalue)
                {
                    Thread.Sleep(500);
                    if (maximumCounterTime < DateTime.Now) return "Fail";
                    tempValue = ToDouble(PerformRead(1, OperandTypes.MI));
                }
                return "Pass";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Waits for MB 83 to read "1", polling every 800 ms for up to maxtime minutes. An
        /// exception comes back as its message instead of "Pass" or "Fail".
        /// </summary>
        public string Stabilization(int maxtime)
        {
            try
            {
                var maximumCounterTime = DateTime.Now.AddMinutes(maxtime);
                while (PerformRead(83, OperandTypes.MB) != "1")
                {
                    Thread.Sleep(800);
                    if (maximumCounterTime < DateTime.Now) return "Fail";
                }
                return "Pass";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes the embedded template bytes to fileName, replacing any existing file, then opens
        /// it and fills serial and IP into B1 and B2 of the worksheet at index 1. Log column
        /// headers go into row 1 from column 7 on (header 0 to G, header 10 to Q). The wait cursor
        /// is cleared both on success and after a shown exception.
        /// </summary>
        public void CreateXls(string fileName)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                WriteAllBytes(fileName, template);
                using (var excelPackage = new ExcelPackage(new FileInfo(fileName)))
                {
                    ExcelWorksheet wsLog = excelPackage.Workbook.Worksheets[1];
                    wsLog.Cells["B1"].Value = mp.txtSerialSystem.Text;
                    wsLog.Cells["B2"].Value = mp.txtIP.Text;

                    for (var column = 0; column < logDiagnostic.Columns.Count; column++) wsLog.Cells[1, column + 7].Value = logDiagnostic.Columns[column].Header;
                    int rows = 2;
                    foreach (Protocol log in logDiagnostic.Items)
                    {
                        rows++;
                    }
                    excelPackage.Save("<workbook-password>");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Row model for the diagnostic grid. FromTemperature is display text, ToTemperature is the
    /// setpoint and criterion key, and the PassFail fields hold "Pass", "Fail" or an exception
    /// message.
    /// </summary>
    internal class DiagStep
    {
        public string FromTemperature { get; set; }
        public double ToTemperature { get; set; }
        public TimeSpan ReachTime { get; set; }
        public string ColdSideReach { get; set; }
        public TimeSpan StabTime { get; set; }
        public string ActualTemperature { get; set; }
        public TimeSpan TotalTime { get; set; }
        public double HotSide { get; set; }
        public double PowerMin { get; set; }
        public double PowerMax { get; set; }
        public double PressureMin { get; set; }
        public double PressureMax { get; set; }
        public string PassFailReachTime { get; set; }
        public string PassFailStabTime { get; set; }
        public string PassFailHotSide { get; set; }
        public string PassFailPower { get; set; }
        public string PassFailPressure { get; set; }
        public string Result { get; set; }
    }
}
