using System;
using System.Windows.Forms;
using OBDEREN.Controls.Alerts;
using OBDEREN.Observables.Messaging;

namespace ALVAZA {
    public partial class FormMain: Form {

        
        #region Initialize Data

        /// <summary>
        /// Designer-generated layout; edits here are overwritten by the form designer.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.alerts = new OBDEREN.Controls.Alerts.Alerts();
            this.MenuStripMain = new System.Windows.Forms.MenuStrip();
            this.MenuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dc590Restart = new System.Windows.Forms.ToolStripMenuItem();
            this.munBinIFRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.restartExpert = new System.Windows.Forms.ToolStripMenuItem();
            this.currentRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setDefaultLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.getDefaultLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resetDefaultLayoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.MenuTools = new System.Windows.Forms.ToolStripMenuItem();
            this.tBCCalculatorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.reportLSBsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportLSBsGenericToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportLSBsVarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportRegistersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reportBitMasksToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.setupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.updateTimeToolStripTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.enableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStripMain = new System.Windows.Forms.StatusStrip();
            this.lableConnected = new System.Windows.Forms.ToolStripStatusLabel();
            this.mainOpCtrl = new ALVAZA.MainCtrl();
            this.multimeterIVP0 = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterT = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterCET1 = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.multimeterCET2 = new OBDEREN.Controls.Multimeter.MultimeterView();
            this.flowLayoutPanel1.SuspendLayout();
            this.MenuStripMain.SuspendLayout();
            this.statusStripMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
            this.flowLayoutPanel1.Controls.Add(this.mainOpCtrl);
            this.flowLayoutPanel1.Controls.Add(this.alerts);
            this.flowLayoutPanel1.Controls.Add(this.multimeterIVP0);
            this.flowLayoutPanel1.Controls.Add(this.multimeterT);
            this.flowLayoutPanel1.Controls.Add(this.multimeterCET1);
            this.flowLayoutPanel1.Controls.Add(this.multimeterCET2);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 28);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(4);
            this.flowLayoutPanel1.MinimumSize = new System.Drawing.Size(296, 286);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(1344, 844);
            this.flowLayoutPanel1.TabIndex = 0;
            // 
            // alerts
            // 
            this.alerts.AlertAsCheckBox = false;
            this.alerts.AutoScroll = true;
            this.alerts.DeviceAccess = null;
            this.alerts.EmulatedAlertStatus = null;
            this.alerts.GlobalAlertEnable = null;
            this.alerts.Location = new System.Drawing.Point(339, 5);
            this.alerts.Margin = new System.Windows.Forms.Padding(5);
            this.alerts.MaximumRows = 26;
            this.alerts.MinimumSize = new System.Drawing.Size(256, 236);
            this.alerts.Name = "alerts";
            this.alerts.ShowMaskNameInHeader = false;
            this.alerts.Size = new System.Drawing.Size(519, 351);
            this.alerts.TabIndex = 0;
            this.alerts.Tag = "Status, Alerts, Masks";
            // 
            // MenuStripMain
            // 
            this.MenuStripMain.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.MenuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuFile,
            this.viewToolStripMenuItem,
            this.MenuTools,
            this.autoUpdateToolStripMenuItem,
            this.MenuHelp});
            this.MenuStripMain.Location = new System.Drawing.Point(0, 0);
            this.MenuStripMain.Name = "MenuStripMain";
            this.MenuStripMain.Padding = new System.Windows.Forms.Padding(8, 2, 0, 2);
            this.MenuStripMain.Size = new System.Drawing.Size(1344, 28);
            this.MenuStripMain.TabIndex = 3;
            this.MenuStripMain.Text = "menuStrip1";
            // 
            // MenuFile
            // 
            this.MenuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.restartToolStripMenuItem,
            this.toolStripSeparator2,
            this.exitToolStripMenuItem});
            this.MenuFile.Name = "MenuFile";
            this.MenuFile.Size = new System.Drawing.Size(44, 24);
            this.MenuFile.Text = "File";
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.dc590Restart,
            this.munBinIFRestart,
            this.restartExpert,
            this.currentRestart});
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(216, 26);
            this.restartToolStripMenuItem.Text = "Restart...";
            // 
            // dc590Restart
            // 
            this.dc590Restart.AutoToolTip = true;
            this.dc590Restart.Name = "dc590Restart";
            this.dc590Restart.Size = new System.Drawing.Size(216, 26);
            this.dc590Restart.Text = "Restart DC590...";
            this.dc590Restart.ToolTipText = "Restart the GUI for usage with Linduino programmed to its factory default (DC590)" +
    "";
            this.dc590Restart.Click += new System.EventHandler(this.dc590Restart_Click);
            // 
            // munBinIFRestart
            // 
            this.munBinIFRestart.AutoToolTip = true;
            this.munBinIFRestart.Name = "munBinIFRestart";
            this.munBinIFRestart.Size = new System.Drawing.Size(216, 26);
            this.munBinIFRestart.Text = "Restart MunBinIF...";
            this.munBinIFRestart.ToolTipText = "Restart the GUI for usage with Linduino programmed with MunBinIF2949";
            this.munBinIFRestart.Click += new System.EventHandler(this.munBinIFRestart_Click);
            // 
            // restartExpert
            // 
            this.restartExpert.AutoToolTip = true;
            this.restartExpert.Name = "restartExpert";
            this.restartExpert.Size = new System.Drawing.Size(216, 26);
            this.restartExpert.Text = "Restart Expert...";
            this.restartExpert.ToolTipText = "Restart the GUI with expert mode enabled";
            this.restartExpert.Click += new System.EventHandler(this.restartExpert_Click);
            // 
            // currentRestart
            // 
            this.currentRestart.AutoToolTip = true;
            this.currentRestart.Name = "currentRestart";
            this.currentRestart.Size = new System.Drawing.Size(216, 26);
            this.currentRestart.Text = "Restart...";
            this.currentRestart.ToolTipText = "Restart the GUI with it\'s current configuration";
            this.currentRestart.Click += new System.EventHandler(this.currentRestart_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(213, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(216, 26);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.saveLayoutToolStripMenuItem,
            this.loadLayoutToolStripMenuItem,
            this.setDefaultLayoutToolStripMenuItem,
            this.getDefaultLayoutToolStripMenuItem,
            this.resetDefaultLayoutToolStripMenuItem,
            this.toolStripMenuItem1});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(53, 24);
            this.viewToolStripMenuItem.Text = "View";
            // 
            // saveLayoutToolStripMenuItem
            // 
            this.saveLayoutToolStripMenuItem.Name = "saveLayoutToolStripMenuItem";
            this.saveLayoutToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.saveLayoutToolStripMenuItem.Text = "Save Layout...";
            this.saveLayoutToolStripMenuItem.Click += new System.EventHandler(this.layoutToolStripMenuItem_Click);
            // 
            // loadLayoutToolStripMenuItem
            // 
            this.loadLayoutToolStripMenuItem.Name = "loadLayoutToolStripMenuItem";
            this.loadLayoutToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.loadLayoutToolStripMenuItem.Text = "Load Layout...";
            this.loadLayoutToolStripMenuItem.Click += new System.EventHandler(this.layoutToolStripMenuItem_Click);
            // 
            // setDefaultLayoutToolStripMenuItem
            // 
            this.setDefaultLayoutToolStripMenuItem.Name = "setDefaultLayoutToolStripMenuItem";
            this.setDefaultLayoutToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.setDefaultLayoutToolStripMenuItem.Text = "Set Default Layout";
            this.setDefaultLayoutToolStripMenuItem.Click += new System.EventHandler(this.defaultLayoutToolStripMenuItem_Click);
            // 
            // getDefaultLayoutToolStripMenuItem
            // 
            this.getDefaultLayoutToolStripMenuItem.Name = "getDefaultLayoutToolStripMenuItem";
            this.getDefaultLayoutToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.getDefaultLayoutToolStripMenuItem.Text = "Get Default Layout";
            this.getDefaultLayoutToolStripMenuItem.Click += new System.EventHandler(this.defaultLayoutToolStripMenuItem_Click);
            // 
            // resetDefaultLayoutToolStripMenuItem
            // 
            this.resetDefaultLayoutToolStripMenuItem.Name = "resetDefaultLayoutToolStripMenuItem";
            this.resetDefaultLayoutToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.resetDefaultLayoutToolStripMenuItem.Text = "Reset Default Layout";
            this.resetDefaultLayoutToolStripMenuItem.Click += new System.EventHandler(this.defaultLayoutToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(218, 6);
            // 
            // MenuTools
            // 
            this.MenuTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tBCCalculatorToolStripMenuItem,
            this.toolStripMenuItem3,
            this.reportLSBsToolStripMenuItem,
            this.reportLSBsGenericToolStripMenuItem,
            this.reportLSBsVarToolStripMenuItem,
            this.reportRegistersToolStripMenuItem,
            this.reportBitMasksToolStripMenuItem,
            this.toolStripMenuItem2,
            this.setupToolStripMenuItem});
            this.MenuTools.Name = "MenuTools";
            this.MenuTools.Size = new System.Drawing.Size(56, 24);
            this.MenuTools.Text = "Tools";
            // 
            // tBCCalculatorToolStripMenuItem
            // 
            this.tBCCalculatorToolStripMenuItem.Name = "tBCCalculatorToolStripMenuItem";
            this.tBCCalculatorToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.tBCCalculatorToolStripMenuItem.Text = "TBC Calculator";
            this.tBCCalculatorToolStripMenuItem.Click += new System.EventHandler(this.tBCCalculatorToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(218, 6);
            // 
            // reportLSBsToolStripMenuItem
            // 
            this.reportLSBsToolStripMenuItem.Name = "reportLSBsToolStripMenuItem";
            this.reportLSBsToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.reportLSBsToolStripMenuItem.Text = "Report LSBs";
            this.reportLSBsToolStripMenuItem.Click += new System.EventHandler(this.reportLSBsToolStripMenuItem_Click);
            // 
            // reportLSBsGenericToolStripMenuItem
            // 
            this.reportLSBsGenericToolStripMenuItem.Name = "reportLSBsGenericToolStripMenuItem";
            this.reportLSBsGenericToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.reportLSBsGenericToolStripMenuItem.Text = "Report LSBs Generic";
            this.reportLSBsGenericToolStripMenuItem.Click += new System.EventHandler(this.reportLSBsGenericToolStripMenuItem_Click);
            // 
            // reportLSBsVarToolStripMenuItem
            // 
            this.reportLSBsVarToolStripMenuItem.Name = "reportLSBsVarToolStripMenuItem";
            this.reportLSBsVarToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.reportLSBsVarToolStripMenuItem.Text = "Report LSBs Variable";
            this.reportLSBsVarToolStripMenuItem.Click += new System.EventHandler(this.reportLSBsVarToolStripMenuItem_Click);
            // 
            // reportRegistersToolStripMenuItem
            // 
            this.reportRegistersToolStripMenuItem.Name = "reportRegistersToolStripMenuItem";
            this.reportRegistersToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.reportRegistersToolStripMenuItem.Text = "Report Registers";
            this.reportRegistersToolStripMenuItem.Click += new System.EventHandler(this.reportRegistersToolStripMenuItem_Click);
            // 
            // reportBitMasksToolStripMenuItem
            // 
            this.reportBitMasksToolStripMenuItem.Name = "reportBitMasksToolStripMenuItem";
            this.reportBitMasksToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.reportBitMasksToolStripMenuItem.Text = "Report Bit Masks";
            this.reportBitMasksToolStripMenuItem.Click += new System.EventHandler(this.reportBitMasksToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(218, 6);
            // 
            // setupToolStripMenuItem
            // 
            this.setupToolStripMenuItem.Name = "setupToolStripMenuItem";
            this.setupToolStripMenuItem.Size = new System.Drawing.Size(221, 26);
            this.setupToolStripMenuItem.Text = "Connect Device";
            this.setupToolStripMenuItem.Click += new System.EventHandler(this.setupToolStripMenuItem_Click);
            // 
            // autoUpdateToolStripMenuItem
            // 
            this.autoUpdateToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.updateTimeToolStripTextBox,
            this.enableToolStripMenuItem});
            this.autoUpdateToolStripMenuItem.Name = "autoUpdateToolStripMenuItem";
            this.autoUpdateToolStripMenuItem.Size = new System.Drawing.Size(91, 24);
            this.autoUpdateToolStripMenuItem.Text = "Auto Read";
            this.autoUpdateToolStripMenuItem.DropDownOpening += new System.EventHandler(this.autoUpdateToolStripMenuItem_DropDownOpening);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(163, 6);
            // 
            // updateTimeToolStripTextBox
            // 
            this.updateTimeToolStripTextBox.AcceptsReturn = true;
            this.updateTimeToolStripTextBox.HideSelection = false;
            this.updateTimeToolStripTextBox.MaxLength = 10;
            this.updateTimeToolStripTextBox.Name = "updateTimeToolStripTextBox";
            this.updateTimeToolStripTextBox.Size = new System.Drawing.Size(100, 27);
            this.updateTimeToolStripTextBox.Text = "100 ms";
            this.updateTimeToolStripTextBox.ToolTipText = "Update every...";
            this.updateTimeToolStripTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.toolStripTextBox_KeyPress);
            // 
            // enableToolStripMenuItem
            // 
            this.enableToolStripMenuItem.Name = "enableToolStripMenuItem";
            this.enableToolStripMenuItem.Size = new System.Drawing.Size(166, 26);
            this.enableToolStripMenuItem.Text = "Enable";
            // 
            // MenuHelp
            // 
            this.MenuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuItemAbout});
            this.MenuHelp.Name = "MenuHelp";
            this.MenuHelp.Size = new System.Drawing.Size(53, 24);
            this.MenuHelp.Text = "Help";
            // 
            // MenuItemAbout
            // 
            this.MenuItemAbout.Name = "MenuItemAbout";
            this.MenuItemAbout.Size = new System.Drawing.Size(125, 26);
            this.MenuItemAbout.Text = "About";
            this.MenuItemAbout.Click += new System.EventHandler(this.MenuItemAbout_Click);
            // 
            // statusStripMain
            // 
            this.statusStripMain.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lableConnected});
            this.statusStripMain.Location = new System.Drawing.Point(0, 872);
            this.statusStripMain.Name = "statusStripMain";
            this.statusStripMain.Padding = new System.Windows.Forms.Padding(1, 0, 19, 0);
            this.statusStripMain.Size = new System.Drawing.Size(1344, 25);
            this.statusStripMain.TabIndex = 5;
            this.statusStripMain.Text = "statusStrip1";
            // 
            // lableConnected
            // 
            this.lableConnected.AutoToolTip = true;
            this.lableConnected.Name = "lableConnected";
            this.lableConnected.Size = new System.Drawing.Size(104, 20);
            this.lableConnected.Text = "not connected";
            this.lableConnected.ToolTipText = "test";
            // 
            // mainOpCtrl
            // 
            this.mainOpCtrl.ADCCfgNTC1Bitmask = 0;
            this.mainOpCtrl.ADCCfgNTC2Bitmask = 0;
            this.mainOpCtrl.ADCCfgNTCSLOT1Bitmask = 0;
            this.mainOpCtrl.ADCCfgP1ASVBitmask = 0;
            this.mainOpCtrl.ADCCfgP2ASVBitmask = 0;
            this.mainOpCtrl.AdcCtlAddr = 0;
            this.mainOpCtrl.AdjustUpdateBitMask = 0;
            this.mainOpCtrl.AraBackColor = System.Drawing.Color.White;
            this.mainOpCtrl.AraEnable = false;
            this.mainOpCtrl.AraForeColor = System.Drawing.Color.Black;
            this.mainOpCtrl.AraResponse = "Click ARA to get alert response!";
            this.mainOpCtrl.AraVisible = true;
            this.mainOpCtrl.AutoSize = true;
            this.mainOpCtrl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.mainOpCtrl.AutoUpdate = null;
            this.mainOpCtrl.AutoUpdateState = false;
            this.mainOpCtrl.CalcPreDiv = null;
            this.mainOpCtrl.ClearBitMask = 0;
            this.mainOpCtrl.ClearPlotsAction = null;
            this.mainOpCtrl.Connect = null;
            this.mainOpCtrl.ContMeasBitMask = 0;
            this.mainOpCtrl.DeviceAccess = null;
            this.mainOpCtrl.DeviceControlsEnabled = false;
            this.mainOpCtrl.Disconnect = null;
            this.mainOpCtrl.FaCtlAddr = 0;
            this.mainOpCtrl.FastAuxBitmask = 0;
            this.mainOpCtrl.FastContBitmask = 0;
            this.mainOpCtrl.FastI1Bitmask = 0;
            this.mainOpCtrl.FastI2Bitmask = 0;
            this.mainOpCtrl.IsConnected = false;
            this.mainOpCtrl.Location = new System.Drawing.Point(5, 5);
            this.mainOpCtrl.Margin = new System.Windows.Forms.Padding(5);
            this.mainOpCtrl.MinimumSize = new System.Drawing.Size(324, 362);
            this.mainOpCtrl.Name = "mainOpCtrl";
            this.mainOpCtrl.NTC1AAddr = 0;
            this.mainOpCtrl.NTC1BAddr = 0;
            this.mainOpCtrl.NTC1CAddr = 0;
            this.mainOpCtrl.NTC2AAddr = 0;
            this.mainOpCtrl.NTC2BAddr = 0;
            this.mainOpCtrl.NTC2CAddr = 0;
            this.mainOpCtrl.OpCtlAddr = 0;
            this.mainOpCtrl.R2RAddr = 0;
            this.mainOpCtrl.ResetBitMask = 0;
            this.mainOpCtrl.RRef1Addr = 0;
            this.mainOpCtrl.RRef2Addr = 0;
            this.mainOpCtrl.Rsns = "1.123";
            this.mainOpCtrl.SetTbc = null;
            this.mainOpCtrl.SingleMeasBitMask = 0;
            this.mainOpCtrl.Size = new System.Drawing.Size(324, 1198);
            this.mainOpCtrl.SleepBitMask = 0;
            this.mainOpCtrl.SlotAddr = 0;
            this.mainOpCtrl.SlotFAddr = 0;
            this.mainOpCtrl.TabIndex = 0;
            this.mainOpCtrl.Tag = "Operation Control";
            this.mainOpCtrl.TbCtlAddr = 0;
            // 
            // multimeterIVP0
            // 
            this.multimeterIVP0.AutoSize = true;
            this.multimeterIVP0.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.multimeterIVP0.Location = new System.Drawing.Point(868, 5);
            this.multimeterIVP0.Margin = new System.Windows.Forms.Padding(5);
            this.multimeterIVP0.MinimumSize = new System.Drawing.Size(53, 49);
            this.multimeterIVP0.Name = "multimeterIVP0";
            this.multimeterIVP0.Size = new System.Drawing.Size(53, 49);
            this.multimeterIVP0.TabIndex = 0;
            this.multimeterIVP0.Tag = "Current, Voltage, Power Meter";
            // 
            // multimeterT
            // 
            this.multimeterT.AutoSize = true;
            this.multimeterT.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.multimeterT.Location = new System.Drawing.Point(931, 5);
            this.multimeterT.Margin = new System.Windows.Forms.Padding(5);
            this.multimeterT.MinimumSize = new System.Drawing.Size(53, 49);
            this.multimeterT.Name = "multimeterT";
            this.multimeterT.Size = new System.Drawing.Size(53, 49);
            this.multimeterT.TabIndex = 0;
            this.multimeterT.Tag = "Chip temp., DVCC voltage";
            // 
            // multimeterCET1
            // 
            this.multimeterCET1.AutoSize = true;
            this.multimeterCET1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.multimeterCET1.Location = new System.Drawing.Point(994, 5);
            this.multimeterCET1.Margin = new System.Windows.Forms.Padding(5);
            this.multimeterCET1.MinimumSize = new System.Drawing.Size(53, 49);
            this.multimeterCET1.Name = "multimeterCET1";
            this.multimeterCET1.Size = new System.Drawing.Size(53, 49);
            this.multimeterCET1.TabIndex = 0;
            this.multimeterCET1.Tag = "Charge, Energy, Time 1";
            // 
            // multimeterCET2
            // 
            this.multimeterCET2.AutoSize = true;
            this.multimeterCET2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.multimeterCET2.Location = new System.Drawing.Point(1057, 5);
            this.multimeterCET2.Margin = new System.Windows.Forms.Padding(5);
            this.multimeterCET2.MinimumSize = new System.Drawing.Size(53, 49);
            this.multimeterCET2.Name = "multimeterCET2";
            this.multimeterCET2.Size = new System.Drawing.Size(53, 49);
            this.multimeterCET2.TabIndex = 1;
            this.multimeterCET2.Tag = "Charge, Energy, Time 2";
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1344, 897);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.statusStripMain);
            this.Controls.Add(this.MenuStripMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "FormMain";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.MenuStripMain.ResumeLayout(false);
            this.MenuStripMain.PerformLayout();
            this.statusStripMain.ResumeLayout(false);
            this.statusStripMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Helper Methods

        private struct ValueEc
        {
            public double[] Cetb;
            public int Flags;
            public string CKey;
            public string EKey;
            public BaseObsVal[] Tscetb;
            /// <summary>
            /// True only when Flags exactly equals FlagsFull, so every expected bit must be set and
            /// no extra bit may be; FlagsFull must be assigned first.
            /// </summary>
            public bool AllFlags => Flags == FlagsFull;
            public int FlagsFull;
        }

        #endregion

        #region Histogram Phase Getter

        private static readonly string[] _histoChannelStr = { "h0", "h1" };
        private static readonly string[] _histoXKey = { "hx0", "hx1" };
        /// <summary>
        /// Both channels share the same Y key while X keys differ.
        /// </summary>
        private static readonly string[] _histoYKey = { "hy", "hy" };

        #endregion
    }
}
