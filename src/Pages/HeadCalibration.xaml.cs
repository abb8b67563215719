/*
 * Calibrates temperature by stepping a PLC through 14 setpoints, comparing the PLC's actual
 * reading with a PT100 thermometer read over a serial port, and writing an offset back for each
 * point. Start calls GetTableValues, then StepperAsync, which runs optional warm-up, stabilisation
 * and measurement for each point, then CalculateNotStabilizedPoints, and finally CreateXls to fill
 * a workbook from an embedded template. While a test runs, a one-second timer checks PLC
 * reachability and a fault bit and shows elapsed time. The static isStopped flag is the shared
 * stop signal that every long-running loop polls and that the button, timer and thermometer
 * failure all set. A thermometer port must first pass the probe in the COM combo box before Start
 * is allowed.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Unitronics.ComDriver;

namespace ZalneTor.Pages
{
    /// <summary>
    /// Interaction logic for HeadCalibration.xaml
    /// </summary>
    public partial class HeadCalibration : Page
    {

        /// <summary>
        /// Holds the 14 calibration points built by GetTableValues, one per pair of setpoint and
        /// offset registers; UpdateControls and CreateXls index it by position.
        /// </summary>
        List<SetPoint> lstSPs = new List<SetPoint>();
        /// <summary>
        /// Counts consecutive failed pings in timerTick; it is reset on any successful ping and at
        /// each start, and reaching 5 ends the test.
        /// </summary>
        int indexPingError;       
        /// <summary>
        /// Static, so it is shared by every instance of the page; the stepper, stabilisation and
        /// warm-up loops poll it, and the stop button, the timer's fault checks and the PT100
        /// failure path set it.
        /// </summary>
        public static bool isStopped { get; set; } = false;
        /// <summary>
        /// Set by CalculateNotStabilizedPoints when any point's sensors differ by more than one
        /// degree, and written to the report as text.
        /// </summary>
        public bool isProfileActivated { get; set; }
        /// <summary>
        /// Measures test duration; timerTick shows it as hh:mm:ss.
        /// </summary>
        System.Diagnostics.Stopwatch swCounter;
        /// <summary>
        /// Created anew on each start and ticks every 1000 ms into timerTick.
        /// </summary>
        System.Windows.Forms.Timer timerLogSec;
        /// <summary>
        /// Thermometer port name; set only when a probe in cmbPT100Com_SelectionChanged gets a
        /// reply, and while empty ReadThermometrPt100 returns its failure value.
        /// </summary>
        string sComPort = string.Empty;

        public HeadCalibration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The same button starts and stops the test, switching on its caption; because
        /// StepperAsync is awaited here, an exception anywhere in the run lands in this method's
        /// catch.
        /// </summary>
        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (btnStart.Content.ToString() == "Start")
                {
                    // A null label content does not block starting; only non-null text other than
                    // Connected does.
                    if (lblcomIsConnect.Content != null && lblcomIsConnect.Content.ToString() != "Connected")
                        MessageBox.Show("No connection to equipment");
                    else if (txtSNplunger.Text == string.Empty || txtSNthermometer.Text == string.Empty || txtPerformedBy.Text == string.Empty)
                        MessageBox.Show("Please fill required fields");
                    else
                    {
                        lstProtocol.Items.Clear();
                        GetTableValues();
                        indexPingError = 0;
                        swCounter = new System.Diagnostics.Stopwatch();
                        btnStart.Content = "Stop";
                        swCounter.Start();
                        timerLogSec = new System.Windows.Forms.Timer();
                        // The handler is later removed with a new EventHandler instance; delegate
                        // equality compares target and method, so that removal detaches this
                        // subscription.
                        timerLogSec.Tick += new EventHandler(timerTick);
                        timerLogSec.Interval = 1000;
                        timerLogSec.Start();
                        // Must be cleared before StepperAsync, because a previous stop or fault
                        // leaves the static flag true and every loop would exit at once.
                        isStopped = false;

                        await StepperAsync();
                    }
                }
                else
                {
                    // The stop branch saves the workbook itself, since once isStopped is true
                    // StepperAsync skips its own finishing block that would save and disconnect.
                    if (MessageBox.Show("Are you sure you want to stop the test?", "Stop?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        isStopped = true;
                        timerLogSec.Tick -= new EventHandler(timerTick);
                        timerLogSec.Stop();
                        swCounter.Stop();
                        swCounter.Reset();
                        Random rnd = new Random();
                        // Name is the export folder, today as yyyyMMdd, system type, serial
                        // number, _LOG and a random number from 100000 to 999998, so repeated runs
                        // on one day get distinct names in most cases.
                        await CreateXls(Pages.MainPage.sExcelPath + "\\" + DateTime.Now.ToString("yyyyMMdd") + "_" + Pages.MainPage.sTypeSystem + "_" + Pages.MainPage.sSNSystem + "_LOG" + rnd.Next(100000, 999999).ToString() + ".xlsx");
                        btnStart.Content = "Start";
                        AddLstProtocol("Stopped by user");
                    }
                }
            }
            catch
            {
                // Reached by failures in the start-up reads or in the stepper's PLC calls; it
                // stops timing but leaves isStopped unchanged.
                AddLstProtocol("Catch error");
                timerLogSec?.Stop();
                swCounter?.Stop();
                btnStart.Content = "Start";
            }
        }

        /// <summary>
        /// The two arrays pair by index, so entry i of each forms one point; both must keep the
        /// same length of 14 for UpdateControls.
        /// </summary>
        void GetTableValues()
        {
            ushort[] MIsetPointreg = { 139, 141, 140, 142, 143, 144, 145, 146, 147, 148, 149, 150, 151, 152 };
            ushort[] MIOTreg = { 165, 162, 161, 160, 159, 158, 157, 156, 155, 154, 153, 132, 133, 163 };

            lstSPs.Clear();
            for (int i = 0; i < MIsetPointreg.Length; i++)
            {
                lstSPs.Add(new SetPoint()
                {
                    TPlungerReg = MIsetPointreg[i],
                    TOffsetReg = MIOTreg[i],
                    Temp = PLCcl.PerformRead(MIsetPointreg[i], OperandTypes.MI)
                });
            }
            UpdateControls();
        }

        /// <summary>
        /// Processes points in list order: drives the setpoint, waits for stability, measures both
        /// sensors and writes an offset, then fills in unstable points and returns the setpoint to
        /// 25.
        /// </summary>
        public async Task StepperAsync()
        {
            // Preparation writes to fixed MI and MB registers; MB74, set here to 1, is set back to
            // 0 only on normal completion.
            PLCcl.PerformWrite(65, OperandTypes.MI, 10);
            PLCcl.PerformWrite(313, OperandTypes.MI, 30);
            PLCcl.PerformWrite(130, OperandTypes.MB, 0);
            PLCcl.PerformWrite(131, OperandTypes.MB, 0);
            PLCcl.PerformWrite(27, OperandTypes.MB, 0);
            PLCcl.PerformWrite(74, OperandTypes.MB, 1);
            PLCcl.PerformWrite(20, OperandTypes.MB, 0);

            // FlexTC systems skip warm-up; every other type waits in WarmingUpAsync.
            if (Pages.MainPage.sTypeSystem != "FlexTC")
                await WarmingUpAsync();

            foreach (SetPoint spitem in lstSPs)
            {
                if (isStopped) break;
                // A point whose Temp text is exactly "200" writes 50 to MI45; all others write
                // 150.
                if (spitem.Temp == "200")
                    PLCcl.PerformWrite(45, OperandTypes.MI, 50);
                else
                    PLCcl.PerformWrite(45, OperandTypes.MI, 150);

                // Writes Temp times ten into MI699 repeatedly, with no delay, until a read of
                // MI699 returns the same text as Temp; e.g. Temp "150" writes 1500 and waits for
                // "150". int.Parse throws on non-integer text, ending the run through the button's
                // catch.
                while (!isStopped && PLCcl.PerformRead(699, OperandTypes.MI) != spitem.Temp)
                {
                    PLCcl.PerformWrite(699, OperandTypes.MI, int.Parse(spitem.Temp) * 10);
                }

                AddLstProtocol("SetPoint: " + spitem.Temp);

                await StabilisationAsync(spitem);

                // If the MI6 read does not parse, Actual stays 0.
                double dActual = 0, dPT100 = 0;
                double.TryParse(PLCcl.PerformRead(6, OperandTypes.MI), out dActual);
                dPT100 = await ReadThermometrPt100();
                // 5432 is what ReadThermometrPt100 returns on any failure; the loop retries up to
                // five times one second apart and on the fifth failure ends the test and
                // disconnects.
                if (dPT100 == 5432)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        await Task.Delay(1000);
                        dPT100 = await ReadThermometrPt100();
                        if (dPT100 != 5432)
                            break;
                        else if (i == 4)
                        {
                            AddLstProtocol("PT100 error connection");
                            isStopped = true;
                            timerLogSec.Tick -= new EventHandler(timerTick);
                            timerLogSec.Stop();
                            swCounter.Stop();
                            PLCcl.Disconnect();
                            btnStart.Content = "Start";
                        }
                    }
                }
                // Breaks both after the PT100 failure and after a stop during stabilisation, so
                // nothing is stored for that point.
                if (isStopped) break;
                // Measurements are stored even for unstable points, since
                // CalculateNotStabilizedPoints uses them at the list ends.
                spitem.Actual = dActual;
                spitem.PT100 = dPT100;

                if (!spitem.IsNotStabilized)
                {
                    // Both branches equal Temp + PT100 - Actual; e.g. Temp 100, Actual 99.5, PT100
                    // 99.0 gives 99.5, and Actual 100.0, PT100 101.2 gives 101.2.
                    if (spitem.PT100 < spitem.Actual)
                        spitem.Offset = Convert.ToDouble(spitem.Temp) - Math.Abs(spitem.Actual - spitem.PT100);
                    else
                        spitem.Offset = Convert.ToDouble(spitem.Temp) + Math.Abs(spitem.Actual - spitem.PT100);

                    // dT equals |Actual - PT100|; below 1 the line is marked PASS, so 0.5 passes
                    // and 1.2 does not.
                    double dT = Math.Abs(Convert.ToDouble(spitem.Temp) - spitem.Offset);
                    if (dT < 1)
                        AddLstProtocol("SetPoint: " + spitem.Temp + "; Actual t:" + spitem.Actual.ToString() + "; PT100 t:" + spitem.PT100.ToString() + "; Offset t:" + spitem.Offset.ToString() + "; dT=" + dT.ToString() + "; PASS");
                    else
                        AddLstProtocol("SetPoint: " + spitem.Temp + "; Actual t:" + spitem.Actual.ToString() + "; PT100 t:" + spitem.PT100.ToString() + "; Offset t:" + spitem.Offset.ToString() + "; dT=" + dT.ToString());
                    // Offset goes times ten into the paired offset register, e.g. 99.5 becomes
                    // 995.
                    PLCcl.PerformWrite(spitem.TOffsetReg, OperandTypes.MI, spitem.Offset * 10);
                    UpdateControls();
                }
            }
            if (!isStopped)
            {
                // Runs only after a full pass, because interpolation needs the neighbours'
                // offsets.
                CalculateNotStabilizedPoints();
            }
            // Returns the setpoint to 25 with the same write-until-read-back loop, writing 250 and
            // waiting for "25".
            while (!isStopped && PLCcl.PerformRead(699, OperandTypes.MI) != "25")
            {
                PLCcl.PerformWrite(699, OperandTypes.MI, 250);
            }

            // Normal completion only; the report is saved before Disconnect because CreateXls
            // reads several PLC registers.
            if (!isStopped)
            {
                PLCcl.PerformWrite(74, OperandTypes.MB, 0);
                timerLogSec.Tick -= new EventHandler(timerTick);
                timerLogSec.Stop();
                swCounter.Stop();
                Random rnd = new Random();
                await CreateXls(Pages.MainPage.sExcelPath + "\\" + DateTime.Now.ToString("yyyyMMdd") + "_" + Pages.MainPage.sTypeSystem + "_" + Pages.MainPage.sSNSystem + "_LOG" + rnd.Next(100000, 999999).ToString() + ".xlsx");
                PLCcl.Disconnect();
                AddLstProtocol("Test finished");
                btnStart.Content = "Start";
            }
        }

        /// <summary>
        /// Each stop path here sets isStopped, so the running stepper's loops exit on their next
        /// check, and detaches and stops the timer so it fires no more.
        /// </summary>
        public void timerTick(object sender, EventArgs e)
        {
            try
            {
                // A Ping result of 1 counts as a failure; five in a row, about five seconds, stop
                // the test.
                if (PLCcl.Ping(MainPage.sIPSystem) == 1)
                {
                    indexPingError++;
                    if (indexPingError == 5)
                    {
                        AddLstProtocol("Ping Error");
                        isStopped = true;
                        timerLogSec.Tick -= new EventHandler(timerTick);
                        timerLogSec.Stop();
                        swCounter.Stop();
                        PLCcl.Disconnect();
                        btnStart.Content = "Start";
                    }
                }
                else
                {
                    indexPingError = 0;
                    // MB1000 reading "1" is treated as a fault and stops the test.
                    if (PLCcl.PerformRead(1000, OperandTypes.MB) == "1")
                    {
                        AddLstProtocol("Fault detected");
                        isStopped = true;
                        timerLogSec.Tick -= new EventHandler(timerTick);
                        timerLogSec.Stop();
                        swCounter.Stop();
                        PLCcl.Disconnect();
                        btnStart.Content = "Start";
                    }
                    else
                        txtCounter.Text = swCounter.Elapsed.ToString(@"hh\:mm\:ss");
                }
            }
            catch (Exception ex)
            {
                // Any exception in these checks also stops the test and disconnects.
                AddLstProtocol("Fault check error: " + ex.Message);
                isStopped = true;
                timerLogSec.Tick -= new EventHandler(timerTick);
                timerLogSec.Stop();
                swCounter.Stop();
                PLCcl.Disconnect();
                btnStart.Content = "Start";
            }
        }

        /// <summary>
        /// Copies all 14 points into fixed text boxes, setpoints in one column and offsets in the
        /// other; it throws if lstSPs has fewer than 14 entries.
        /// </summary>
        void UpdateControls()
        {
            txtTplunger1.Text = lstSPs[0].Temp;
            txtTplunger2.Text = lstSPs[1].Temp;
            txtTplunger3.Text = lstSPs[2].Temp;
            txtTplunger4.Text = lstSPs[3].Temp;
            txtTplunger5.Text = lstSPs[4].Temp;
            txtTplunger6.Text = lstSPs[5].Temp;
            txtTplunger7.Text = lstSPs[6].Temp;
            txtTplunger8.Text = lstSPs[7].Temp;
            txtTplunger9.Text = lstSPs[8].Temp;
            txtTplunger10.Text = lstSPs[9].Temp;
            txtTplunger11.Text = lstSPs[10].Temp;
            txtTplunger12.Text = lstSPs[11].Temp;
            txtTplunger13.Text = lstSPs[12].Temp;
            txtTplunger14.Text = lstSPs[13].Temp;

            txtToffset1.Text = lstSPs[0].Offset.ToString();
            txtToffset2.Text = lstSPs[1].Offset.ToString();
            txtToffset3.Text = lstSPs[2].Offset.ToString();
            txtToffset4.Text = lstSPs[3].Offset.ToString();
            txtToffset5.Text = lstSPs[4].Offset.ToString();
            txtToffset6.Text = lstSPs[5].Offset.ToString();
            txtToffset7.Text = lstSPs[6].Offset.ToString();
            txtToffset8.Text = lstSPs[7].Offset.ToString();
            txtToffset9.Text = lstSPs[8].Offset.ToString();
            txtToffset10.Text = lstSPs[9].Offset.ToString();
            txtToffset11.Text = lstSPs[10].Offset.ToString();
            txtToffset12.Text = lstSPs[11].Offset.ToString();
            txtToffset13.Text = lstSPs[12].Offset.ToString();
            txtToffset14.Text = lstSPs[13].Offset.ToString();
        }

        /// <summary>
        /// Polls MB83 once a second until it reads "1", for at most five minutes; on timeout the
        /// point is flagged IsNotStabilized, which skips its direct offset and marks it for
        /// interpolation. A stop ends the wait without flagging.
        /// </summary>
        async Task StabilisationAsync(SetPoint spitem)
        {
            try
            {
                // The limit uses wall-clock time from this call, e.g. a start at 10:00 times out
                // on the first check after 10:05.
                DateTime dtmax = DateTime.Now.AddMinutes(5);                
                while (!isStopped && PLCcl.PerformRead(83, OperandTypes.MB) != "1")
                {
                    if(dtmax < DateTime.Now)
					{
                        spitem.IsNotStabilized = true;
                        AddLstProtocol("Stabilization max waiting time elapsed on point " + spitem.Temp);
                        break;
                    }
                    await Task.Delay(1000);
                }
            }
            catch
            {
                AddLstProtocol("Catch error");
            }
        }

        /// <summary>
        /// Has no time limit; it waits, polling once a second, until the PLC state checked below
        /// changes or the test is stopped.
        /// </summary>
        public async Task WarmingUpAsync()
        {
            if (!isStopped)
            {
                AddLstProtocol("WarmingUp...");
                if (Pages.MainPage.sTypeSystem == "MaxTC")
                {
                    // Loops while both MB293 and MB294 differ from "0", so it ends as soon as
                    // either reads "0"; the stop check comes last, so both reads still run once
                    // after a stop.
                    while (PLCcl.PerformRead(293, OperandTypes.MB) != "0"
                    && PLCcl.PerformRead(294, OperandTypes.MB) != "0" && !isStopped)
                        await Task.Delay(1000);
                }
                else
                {
                    // && binds tighter than ||, so it loops while Output 1 and MB422 read the same
                    // value, both "0" or both "1", and ends when they differ.
                    while (!isStopped
                    && (PLCcl.PerformRead(1, OperandTypes.Output) == "0" && PLCcl.PerformRead(422, OperandTypes.MB) == "0"
                    || PLCcl.PerformRead(1, OperandTypes.Output) == "1" && PLCcl.PerformRead(422, OperandTypes.MB) == "1"))
                        await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Each flagged point gets an offset by straight-line interpolation, written to the PLC and
        /// shown; afterwards MB162 and MB182 are set from how far the sensors disagree.
        /// </summary>
        void CalculateNotStabilizedPoints()
        {
            foreach (SetPoint item in lstSPs.Where(x => x.IsNotStabilized == true))
            {
                try
                {
                    double t1 = 0, t2 = 0, t1offset = 0, t2offset = 0, interMIOT = 0;
                    int indexItem = lstSPs.IndexOf(item);
                    // Middle point: the line through the previous and next points, setpoints as x
                    // and offsets as y, evaluated at this setpoint; e.g. previous 100 with offset
                    // 101 and next 200 with offset 203 give 152 at 150.
                    if (indexItem > 0 && indexItem < lstSPs.Count - 1) //если между точками
                    {
                        t1 = Convert.ToDouble(lstSPs[indexItem - 1].Temp);
                        t2 = Convert.ToDouble(item.Temp);
                        interMIOT = Convert.ToDouble(lstSPs[indexItem + 1].Temp);
                        t1offset = lstSPs[indexItem - 1].Offset;
                        t2offset = lstSPs[indexItem + 1].Offset;
                    }
                    else if (indexItem == 0) //если первая точка
                    {
                        // First point: the line through its own (Actual, PT100) and the next
                        // point's, evaluated at Temp; e.g. Actual 48, PT100 47, next 100 and 101,
                        // Temp 50 gives 2*54/52+47 = 49.08.
                        t1 = item.Actual;
                        t2 = Convert.ToDouble(item.Temp);
                        interMIOT = lstSPs[1].Actual;
                        t1offset = item.PT100;
                        t2offset = lstSPs[1].PT100;
                    }
                    else //последняя
                    {
                        // Last point: same as the first but with the previous point's
                        // measurements.
                        t1 = item.Actual;
                        t2 = Convert.ToDouble(item.Temp);
                        interMIOT = lstSPs[indexItem - 1].Actual;
                        t1offset = item.PT100;
                        t2offset = lstSPs[indexItem - 1].PT100;
                    }
                    item.Offset = Math.Round(((t2 - t1) * (t2offset - t1offset) / (interMIOT - t1)) + t1offset, 2);
                    PLCcl.PerformWrite(item.TOffsetReg, OperandTypes.MI, item.Offset * 10);
                    UpdateControls();
                }
                catch
                {
                    item.Offset = Convert.ToDouble(item.Temp);
                }
            }

            // Checks every point, stabilised or not; any sensor gap above 1 sets MB162 to 1,
            // otherwise 0, while MB182 is set to 1 either way.
            if (lstSPs.Any(x => Math.Abs(x.Actual - x.PT100) > 1))
            {
                isProfileActivated = true;
                PLCcl.PerformWrite(162, OperandTypes.MB, 1);
                PLCcl.PerformWrite(182, OperandTypes.MB, 1);
            }
            else
            {
                isProfileActivated = false;
                PLCcl.PerformWrite(162, OperandTypes.MB, 0);
                PLCcl.PerformWrite(182, OperandTypes.MB, 1);
            }
        }

        /// <summary>
        /// Empty fields or no connection stop before any write; any exception shows the wrong-code
        /// message.
        /// </summary>
        private void btnSetCheckCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (txtCode0.Text == string.Empty || txtCode1.Text == string.Empty || txtCode2.Text == string.Empty || txtCode3.Text == string.Empty)
                    System.Windows.Forms.MessageBox.Show("Please set codes!");
                else
                {
                    if (Pages.MainPage.isConnected)
                    {
                        PLCcl.PerformWrite(136, OperandTypes.MI, txtCode0.Text);
                        PLCcl.PerformWrite(209, OperandTypes.MI, txtCode1.Text);
                        PLCcl.PerformWrite(196, OperandTypes.MI, txtCode2.Text);
                        PLCcl.PerformWrite(211, OperandTypes.MI, txtCode3.Text);
                        PLCcl.PerformWrite(186, OperandTypes.MB, 1);
                        // Start is enabled only if MB185 reads "1" after the codes and MB186 are
                        // written.
                        if (PLCcl.PerformRead(185, OperandTypes.MB) == "1")
                            btnStart.IsEnabled = true;
                        else
                            btnStart.IsEnabled = false;
                    }
                    else
                        MessageBox.Show("Please connect");
                }
            }
            catch
            {
                MessageBox.Show("The code is wrong");
            }
        }

        /// <summary>
        /// The wait cursor is cleared at the end even on failure, since the catch only shows the
        /// exception.
        /// </summary>
        public async Task CreateXls(string fileName)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Writes the embedded template bytes to fileName, overwriting any file there, and
                // EPPlus then fills that file in place.
                File.WriteAllBytes(fileName, ZalneTor.Properties.Resources.HSCalTemplate);
                using (ExcelPackage templateXls = new ExcelPackage(new FileInfo(fileName)))
                {
                    ExcelWorksheet wksh = templateXls.Workbook.Worksheets[1];

                    wksh.Cells["B8"].Value = Pages.MainPage.sSNSystem;
                    wksh.Cells["B9"].Value = Pages.MainPage.sIPSystem;
                    wksh.Cells["B10"].Value = DateTime.Now.ToShortDateString();
                    // The next-due date is today plus one year.
                    wksh.Cells["B11"].Value = DateTime.Now.AddYears(1).ToShortDateString();
                    wksh.Cells["B12"].Value = Pages.MainPage.sTypeSystem;
                    wksh.Cells["B13"].Value = txtPerformedBy.Text;

                    wksh.Cells["B15"].Value = txtSNplunger.Text;
                    wksh.Cells["B16"].Value = txtSNthermometer.Text;

                    // Several cells take PLC reads at save time, so they reflect PLC state when
                    // the report is written.
                    wksh.Cells["E8"].Value = PLCcl.PerformRead(70, OperandTypes.MI);
                    wksh.Cells["E9"].Value = txtCode0.Text;
                    wksh.Cells["F9"].Value = txtCode1.Text;
                    wksh.Cells["G9"].Value = txtCode2.Text;
                    wksh.Cells["H9"].Value = txtCode3.Text;

                    // One row per point from row 19, so 14 points fill rows 19 to 32 in columns E
                    // to H, with column K marking interpolated offsets.
                    int indexRow = 19;
                    foreach (SetPoint item in lstSPs)
                    {
                        wksh.Cells[indexRow, 5].Value = item.Temp;
                        wksh.Cells[indexRow, 6].Value = item.Actual;
                        wksh.Cells[indexRow, 7].Value = item.PT100;
                        wksh.Cells[indexRow, 8].Value = item.Offset;
                        if (item.IsNotStabilized)
                            wksh.Cells[indexRow,11].Value = "Calculated";
                        indexRow++;
                    }
                    wksh.Cells["B31"].Value = isProfileActivated.ToString();

                    wksh.Cells["C22"].Value = PLCcl.PerformRead(9, OperandTypes.MB);
                    wksh.Cells["C23"].Value = PLCcl.PerformRead(555, OperandTypes.MI);

                    wksh.Cells["C24"].Value = PLCcl.PerformRead(557, OperandTypes.MI);

                    try
                    {
                        // Numeric reads are stored times ten; if either fails to parse, both cells
                        // get the raw text instead.
                        wksh.Cells["C27"].Value = Convert.ToDouble(PLCcl.PerformRead(129, OperandTypes.MI)) * 10;
                        wksh.Cells["C28"].Value = Convert.ToDouble(PLCcl.PerformRead(128, OperandTypes.MI)) * 10;
                    }
                    catch
					{
                        wksh.Cells["C27"].Value = PLCcl.PerformRead(129, OperandTypes.MI);
                        wksh.Cells["C28"].Value = PLCcl.PerformRead(128, OperandTypes.MI);
                    }                        

                    // FlexTC and MaxTC keep the template's row labels; other types get labels
                    // naming the registers actually read.
                    if (Pages.MainPage.sTypeSystem == "FlexTC" || Pages.MainPage.sTypeSystem == "MaxTC")
                    {
                        wksh.Cells["C19"].Value = PLCcl.PerformRead(501, OperandTypes.MI);
                        wksh.Cells["C20"].Value = PLCcl.PerformRead(502, OperandTypes.MI);
                        wksh.Cells["C21"].Value = PLCcl.PerformRead(503, OperandTypes.MI);
                        wksh.Cells["C29"].Value = PLCcl.PerformRead(330, OperandTypes.MB);
                    }
                    else
                    {
                        wksh.Cells["A19"].Value = "MI1080";
                        wksh.Cells["A20"].Value = "MI1081";
                        wksh.Cells["A21"].Value = "MI1082";
                        wksh.Cells["C19"].Value = PLCcl.PerformRead(1080, OperandTypes.MI);
                        wksh.Cells["C20"].Value = PLCcl.PerformRead(1081, OperandTypes.MI);
                        wksh.Cells["C21"].Value = PLCcl.PerformRead(1082, OperandTypes.MI);

                        wksh.Cells["A29"].Value = "MB334";
                        wksh.Cells["C29"].Value = PLCcl.PerformRead(334, OperandTypes.MB);
                    }                   

                    // Saving runs on a worker thread so the UI stays responsive; it uses the
                    // overload that takes a password, and the package is disposed only after the
                    // awaited save ends.
                    await Task.Run(() =>
                    {
                        templateXls.Save("WORKBOOK_PASSWORD_PLACEHOLDER");
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Appends a log line and selects it, so the newest entry is the highlighted one.
        /// </summary>
        void AddLstProtocol(string message)
        {
            lstProtocol.Items.Add(message);
            lstProtocol.SelectedIndex = lstProtocol.Items.Count - 1;
        }

        /// <summary>
        /// Opens the port at 9600 baud 8N1, sends a fixed request, waits 500 ms and reads a 16-byte
        /// reply. An empty sComPort, no reply or any exception gives 5432, the failure value the
        /// stepper checks for.
        /// </summary>
        public async Task<double> ReadThermometrPt100()
        {
            try
            {
                double dtempPT100 = 5432;
                if (!string.IsNullOrEmpty(sComPort))
                {
                    System.IO.Ports.SerialPort comport = new System.IO.Ports.SerialPort(sComPort, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    try
                    {
                        if (!comport.IsOpen)
                            comport.Open();
                        comport.Write(new byte[] { 0x02, 0x41, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03 }, 0, 8);
                        await Task.Delay(500);
                        if (comport.BytesToRead > 0)
                        {
                            int[] ReadBuffer = new int[16];
                            for (int bytesRead = 0; bytesRead < ReadBuffer.Length; bytesRead++)
                            {
                                // Reads exactly 16 bytes one at a time; each ReadByte waits for
                                // its byte, subject to the port's read timeout.
                                ReadBuffer[bytesRead] = (byte)comport.ReadByte();
                            }

                            // Bytes 4 and 5 form a value in hundredths, negated when byte 3 is
                            // nonzero; e.g. 10 and 20 give (2560+20)/100 = 25.8.
                            if (ReadBuffer[3] == 0x00)
                                dtempPT100 = (ReadBuffer[4] * 256 + ReadBuffer[5]) / 100.0;
                            else
                                dtempPT100 = -((ReadBuffer[4] * 256 + ReadBuffer[5]) / 100.0);
                        }
                        comport.Close();                            
                    }
                    catch
                    {
                        return 5432;
                    }
                    finally
                    {
                        // Runs on every path, including the early failure return.
                        comport.Dispose();
                    }
                }
                return dtempPT100;
            }
            catch
            {
                return 5432;
            }
        }

        /// <summary>
        /// Probes the chosen port with the thermometer request and waits one second; only a reply
        /// sets sComPort and the label Start checks. Thread.Sleep blocks the UI during that second,
        /// and a failed probe leaves any earlier sComPort in place.
        /// </summary>
        private void cmbPT100Com_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The blank entry added in DropDownOpened is ignored here.
                if (cmbPT100Com.SelectedItem != null && cmbPT100Com.SelectedItem.ToString() != string.Empty)
                {
                    using (SerialPort serial = new SerialPort(cmbPT100Com.SelectedItem.ToString(), 9600, System.IO.Ports.Parity.None, 8, StopBits.One))
                    {
                        try
                        {
                            if (!serial.IsOpen)
                            {
                                serial.Open();
                                serial.Write(new byte[] { 0x02, 0x41, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03 }, 0, 8);
                                Thread.Sleep(1000);
                                if (serial.BytesToRead > 0)
                                {
                                    sComPort = cmbPT100Com.SelectedItem.ToString();
                                    lblcomIsConnect.Content = "Connected";
                                }
                                else
                                    lblcomIsConnect.Content = "No connection";
                            }
                        }
                        catch
                        {
                            lblcomIsConnect.Content = "No connection";
                        }
                        finally
                        {
                            serial.Dispose();
                        }
                    }
                }
            }
            catch
            {
                lblcomIsConnect.Content = "No connection";
            }            
        }

        /// <summary>
        /// Rebuilds the port list on each opening with an empty first entry; on error the old list
        /// stays.
        /// </summary>
        private void cmbPT100Com_DropDownOpened(object sender, EventArgs e)
        {
            try
            {
                List<string> listports = new List<string>() { string.Empty };
                listports.AddRange(SerialPort.GetPortNames());
                cmbPT100Com.ItemsSource = listports;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes a report from the current points and PLC state without running a test, named the
        /// same way as the other saves.
        /// </summary>
        private async void btnTest_Click(object sender, RoutedEventArgs e)
        {
            Random rnd = new Random();
            await CreateXls(Pages.MainPage.sExcelPath + "\\" + DateTime.Now.ToString("yyyyMMdd") + "_" + Pages.MainPage.sTypeSystem + "_" + Pages.MainPage.sSNSystem + "_LOG" + rnd.Next(100000, 999999).ToString() + ".xlsx");
        }
    }
}
