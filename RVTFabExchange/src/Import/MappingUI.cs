/*
 * Lets the user map each imported item onto a family symbol or duct type in the active Revit
 * document, and set how that element's dimensions are filled from the item's dimensions. The
 * constructor reads or creates the mapping file into the RIFReader's shared
 * MappingFamilyDictionary and copies the stored host, flip and hand settings onto the imported
 * items. It then builds a category tree of the document's families and MEP curve types, leaving
 * out categories that match an exclusion pattern. Choosing an item in the list selects its tree
 * node, fills the label and rebinds the dimension grid. Double-clicking a tree leaf assigns that
 * element to the item. Edits go both onto the ImpItem and into its dictionary entry, Save writes
 * the dictionary as XML, and OK sets the length unit factor before closing.
 */
namespace RVTFabExchange.Import
{
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Action = System.Action;
using Application = RVTFabExchange.Application;
    /// <summary>
    /// Shown as a dialog. OK sets DialogResult.OK in its handler, and the Cancel button closes the
    /// form through its own DialogResult property without running any handler.
    /// </summary>
    internal class MappingUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds the imported items and the mapping dictionary, and every edit made on this form is
        /// written into them.
        /// </summary>
        private RIFReader RIFFile;
        private FamilyLoader familyLoader;
        /// <summary>
        /// Path of the current mapping file. The Save and Read file dialogs replace it through ref
        /// arguments, and the status strip shows it.
        /// </summary>
        private string BIXfamilyMappingFile;
        /// <summary>
        /// findFamilyOrCurve also checks this flag, so no grid binding or host checkbox update
        /// happens until construction has finished.
        /// </summary>
        private bool initializingComplete;
        public MappingServiceSystem impServiceSystem;
        private IContainer components;
        private ListBox importedFamilyItemList;
        private DimMappingDataGridView mappingDimensionsGrid;
        private SplitContainer splitContainer1;
        private GroupBox groupBox2;
        private Button saveMappingutton;
        private Button readMappingButton;
        private Button clearMappingButton;
        private Button loadNewFamilyButton;
        private GroupBox groupBox4;
        private CheckBox wallBasedCheckBox;
        private CheckBox mepCurveBasedCheckBox;
        private CheckBox ceilingBasedCheckBox;
        private Button clearButton;
        private CheckBox importInchValueCheckBox;
        private Button buttonDimMappingUI;
        private Label label3;
        private Label label2;
        private TextBox textBoxTempY;
        private TextBox textBoxTempX;
        private Label label1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusBIXFile;
        private CheckBox flipCheckBox;
        private SplitContainer splitContainer2;
        private TreeView treeViewFamilies;
        private Label selectedItemLabel;
        private DataGridViewTextBoxColumn revitDimensionColumn;
        private DataGridViewComboBoxColumn dimensionMapTypeColumn;
        private DataGridViewComboBoxColumn impDimensionColumn;
        private CheckBox handorientedCheckBox;
        /// <summary>
        /// A regex alternation of category names to leave out of the tree. initExcludeFamilies
        /// builds it, and it stays null when there are no entries.
        /// </summary>
        private string excludeFamilyPattern;
        /// <summary>
        /// Maps a category name to the families and duct types in it. initFamilyTree rebuilds it,
        /// and populateTree, findGroup and findFamilyOrCurve read it. It is null until the first
        /// build, and findFamilyOrCurve tests for that.
        /// </summary>
        private Dictionary<string, List<Autodesk.Revit.DB.Element>> elementDictionary;
        /// <summary>
        /// The order of steps matters. Mapping data is read before the controls exist, the list is
        /// bound before the tree is built, and the tree exists before the first selection is
        /// handled.
        /// </summary>
        public MappingUI(RIFReader RIFFile, string BIXfamilyMappingFile)
        {
            // SelectedIndexChanged is ignored until this flag is true. Binding the list and
            // setting SelectedItem below raise that event before the family tree exists. The
            // handler is then called once by hand at the end of the constructor.
            this.initializingComplete = false;
            this.RIFFile = RIFFile;
            this.BIXfamilyMappingFile = BIXfamilyMappingFile;
            this.familyLoader = new FamilyLoader(System.IO.Path.GetDirectoryName(Application.AssemblyPath));
            // Runs before InitializeComponent, so it may touch only the items and the dictionary
            // and no control.
            this.initializeFamilyMapData();
            this.InitializeComponent();
            // Replaces the title that InitializeComponent sets.
            this.Text = "MAP Import";
            this.toolStripStatusBIXFile.Text = BIXfamilyMappingFile;
            // Items are displayed by their Item property. Name is the key used to look up their
            // entries in the mapping dictionary.
            this.importedFamilyItemList.DataSource = this.RIFFile.ImpFamilyItemMapping;
            this.importedFamilyItemList.DisplayMember = "Item";
            this.importedFamilyItemList.ValueMember = "Name";
            // Requires at least one imported item, because index 0 is read here and again below.
            this.importedFamilyItemList.SelectedItem = this.RIFFile.ImpFamilyItemMapping[0];
            this.initFamilies();
            // Setting the checkboxes here raises their CheckedChanged handlers. Those handlers
            // read the list's SelectedItem, so the list has to be bound and selected before this
            // call.
            this.checkFamilyControlEnablings(this.RIFFile.ImpFamilyItemMapping[0]);
            // Inch import is preselected when the active document displays imperial units.
            this.importInchValueCheckBox.Checked = ImportCmd.ActiveDocument.DisplayUnitSystem == DisplayUnit.IMPERIAL;
            // ToString uses the current culture, which is the same culture TryParse uses when
            // these boxes lose focus.
            this.textBoxTempY.Text = Application.TempY.ToString();
            this.textBoxTempX.Text = Application.TempX.ToString();
            this.initializingComplete = true;
            // Now that the flag is set, this call selects the tree node, fills the label and binds
            // the grid for the first item.
            this.itemList_SelectedIndexChanged(null, null);
        }

        /// <summary>
        /// Messages gathered by CheckFamilies during construction are shown only once the form is
        /// on screen.
        /// </summary>
        public void MappingUI_Shown(object sender, EventArgs e)
        {
            this.familyLoader.ShowMessages();
        }

        private void initializeFamilyMapData()
        {
            // An existing file is read into the shared dictionary. Its host face type, flip and
            // hand settings are then copied to every imported item whose name matches the key,
            // ignoring case.
            if (System.IO.File.Exists(this.BIXfamilyMappingFile))
            {
                this.RIFFile.MappingFamilyDictionary.ReadXml(this.BIXfamilyMappingFile);
                foreach (KeyValuePair<string, MappingFamily> kvp in this.RIFFile.MappingFamilyDictionary)
                {
                    List<ImpItem> impItems = this.RIFFile.ImpFamilyItemMapping.FindAll(x => x.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));
                    if (impItems.Count > 0)
                    {
                        impItems.ForEach(x => x.HostFaceType = kvp.Value.HostFaceType);
                        impItems.ForEach(x => x.Flip = kvp.Value.Flip);
                        impItems.ForEach(x => x.Handoriented = kvp.Value.HandOriented);
                    }
                }
            }
            else
            {
                // A missing file is created empty, so the path is valid for later reads and saves.
                System.IO.File.Create(this.BIXfamilyMappingFile).Dispose();
            }
            // Runs in both branches, also when the mapping file is reloaded from the Read Mapping
            // button.
            this.familyLoader.CheckFamilies(this.RIFFile.ImpFamilyItemMapping, ImportCmd.ActiveDocument);
        }

        private void initFamilies()
        {
            // Collects loaded families and MEP curve (duct) types, then rebuilds the tree from
            // them.
            ElementClassFilter filter = new ElementClassFilter(typeof(Family));
            ElementClassFilter filter2 = new ElementClassFilter(typeof(MEPCurveType));
            IList<ElementFilter> filters = new List<ElementFilter>();
            filters.Add(filter);
            filters.Add(filter2);
            LogicalOrFilter orFilter = new LogicalOrFilter(filters);
            // The collector queries the active document afresh on each call, so a family loaded
            // with Load Family shows up in the rebuilt tree.
            FilteredElementCollector collector = new FilteredElementCollector(ImportCmd.ActiveDocument);
            collector.WherePasses(orFilter);
            IList<Autodesk.Revit.DB.Element> existingElements = collector.ToElements();
            this.initFamilyTree(existingElements);
        }

        /// <summary>
        /// Called at the end of the constructor and after every lookup in findFamilyOrCurve. It
        /// brings the flip, hand and host checkboxes in line with the item.
        /// </summary>
        private void checkFamilyControlEnablings(ImpItem impItem)
        {
            this.flipCheckBox.Checked = impItem.Flip;
            this.handorientedCheckBox.Checked = impItem.Handoriented;
            // "MEPCurveType" in FamilySymbolName marks a mapping to a duct type rather than to a
            // family symbol, so no family symbol lookup is attempted for it.
            if (impItem.Family != null && impItem.FamilySymbolName != null && impItem.FamilySymbolName != Constants.MEPCurveType && impItem.FamilySymbol == null)
            {
                // The outcome is read back from impItem.FamilySymbol below, and that value decides
                // whether the host checkboxes are enabled.
                RevitUtils.lookForFamilySymbol(impItem);
            }
            // The host checkboxes are enabled only for a symbol that needs a host. For other items
            // their checked state is left as it was.
            bool isFaceBased = impItem.FamilySymbol != null && RevitUtils.elementNeedsHostObject(impItem.FamilySymbol as FamilySymbol);
            this.ceilingBasedCheckBox.Enabled = isFaceBased;
            this.wallBasedCheckBox.Enabled = isFaceBased;
            this.mepCurveBasedCheckBox.Enabled = isFaceBased;
            // Each Checked assignment raises the CheckedChanged handlers. These call
            // setFaceBasedType, which writes the boxes' current combined state back into the item
            // and its mapping entry.
            if (isFaceBased)
            {
                this.ceilingBasedCheckBox.Checked = impItem.HostFaceType == HostFaceType.Ceiling || impItem.HostFaceType == HostFaceType.WallOrCeiling;
                this.wallBasedCheckBox.Checked = impItem.HostFaceType == HostFaceType.Wall || impItem.HostFaceType == HostFaceType.WallOrCeiling;
                this.mepCurveBasedCheckBox.Checked = impItem.HostFaceType == HostFaceType.MEPCurve;
            }
        }

        /// <summary>
        /// Requires a selected item. For example, an item in group "Duct Fittings" with family
        /// "Elbow" and symbol "Standard" gives a three-line label. The same item with no symbol
        /// name gives two lines.
        /// </summary>
        private void setItemLabel()
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            this.selectedItemLabel.Text = this.findGroup(impItem);
            // The label has one line each for group, family and symbol. The group line is left out
            // when the family is in no group.
            if (this.selectedItemLabel.Text.Length > 0)
            {
                this.selectedItemLabel.Text += "\n";
            }
            this.selectedItemLabel.Text += impItem.Family;
            if (!string.IsNullOrEmpty(impItem.FamilySymbolName))
            {
                this.selectedItemLabel.Text += "\n";
                this.selectedItemLabel.Text += impItem.FamilySymbolName;
            }
            // These assignments raise the checkbox handlers, but those handlers write only when
            // the box differs from the item, so nothing is stored here.
            this.flipCheckBox.Checked = impItem.Flip;
            this.handorientedCheckBox.Checked = impItem.Handoriented;
        }

        /// <summary>
        /// Also called by hand after construction and after Read Mapping, and sender and e are not
        /// used.
        /// </summary>
        private void itemList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!this.initializingComplete)
            {
                return;
            }
            // The tree selection is set first, then the label, and then findFamilyOrCurve rebinds
            // the grid and the host controls.
            this.setItemNode();
            this.setItemLabel();
            this.findFamilyOrCurve(this.importedFamilyItemList.SelectedItem as ImpItem);
        }
        /// <summary>
        /// Loads a family file chosen by the user into the active document inside its own
        /// transaction.
        /// </summary>
        private void loadFamilyButton_Click(object sender, EventArgs e)
        {
            string newFamPath = "";
            // If the user cancels, newFamPath stays empty and nothing is loaded.
            Utils.GetFamilyNameFromUser("New Family", ref newFamPath);
            if (newFamPath.Length > 0)
            {
                Autodesk.Revit.DB.Family newFam;
                Transaction loadFamily = new Autodesk.Revit.DB.Transaction(ImportCmd.ActiveDocument, "LoadFamily");
                bool ret = false;
                // The transaction is committed only when LoadFamily reports success. The tree is
                // rebuilt either way.
                loadFamily.Start();
                ret = ImportCmd.ActiveDocument.LoadFamily(newFamPath, out newFam);
                if (ret == true)
                {
                    loadFamily.Commit();
                }
                else
                {
                    loadFamily.RollBack();
                }
                initFamilies();
                // The iterator that RevitUtils caches is reset, because the document's set of
                // families may have changed.
                RevitUtils.FamiliesIterator = null;
            }
        }
        private void clearButton_Click(object sender, EventArgs e)
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            // Removes only this item's mapping entry and its family choice. The host, flip and
            // hand settings stay on the item.
            impItem.FamilyDictionary.Remove(impItem.Name);
            impItem.Family = null;
            impItem.FamilySymbolName = null;
            // Only the grid binding is dropped here. The label is blanked, but the tree selection
            // stays as it was.
            this.clearMappingDimensionsGrid();
            this.selectedItemLabel.Text = string.Empty;
        }
        private void saveMappingsButton_Click(object sender, EventArgs e)
        {
            // Writes only if a file name was confirmed. That file then becomes the current and
            // last used one.
            if (Utils.SetMappingDefinitionFileName(null, ref this.BIXfamilyMappingFile))
            {
                this.RIFFile.MappingFamilyDictionary.WriteXml(this.BIXfamilyMappingFile);
                Application.SetLastUsedBIXFile(this.BIXfamilyMappingFile);
                this.toolStripStatusBIXFile.Text = this.BIXfamilyMappingFile;
            }
        }
        /// <summary>
        /// When a file is chosen, its path replaces the current one before the file is read.
        /// </summary>
        private void readMappingsButton_Click(object sender, EventArgs e)
        {
            if (Utils.GetMappingDefinitionFileName(null, ref this.BIXfamilyMappingFile))
            {
                this.initializeFamilyMapData();
                // Refreshes the tree node, label and grid of the selected item from the reloaded
                // data.
                this.itemList_SelectedIndexChanged(null, null);
                // Shows the messages from the CheckFamilies run that initializeFamilyMapData has
                // just done.
                this.familyLoader.ShowMessages();
                this.toolStripStatusBIXFile.Text = this.BIXfamilyMappingFile;
            }
        }
        private void clearMappingsButton_Click(object sender, EventArgs e)
        {
            this.clearMappingDimensionsGrid();
            // Empties the shared mapping dictionary and resets every imported item, not just the
            // selected one.
            this.RIFFile.MappingFamilyDictionary.Clear();
            // Each item is reset through its own Clear. The list stays bound to the same item
            // objects.
            this.RIFFile.ImpFamilyItemMapping.ForEach(x => x.Clear());
            // Redraws the grid, which the call above has already unbound.
            this.mappingDimensionsGrid.Refresh();
        }
        private void okButton_Click(object sender, EventArgs e)
        {
            // The inch choice is saved for the next session before the factor is applied.
            Application.SetImportInchValues(this.importInchValueCheckBox.Checked);
            // Converts the imported length unit to Revit's internal feet. 1/12 is for inches and
            // 1/304.8 for millimetres. For example, 24 in × 0.0833 = 2 ft, and 610 mm × 0.0032808
            // ≈ 2.0013 ft. The checkbox decides which unit the imported values are read as.
            ImportCmd.DrawingFeetFactor = this.importInchValueCheckBox.Checked ? Constants.InchesToFeet : Constants.MillimetersToFeet;
            // Closing with OK tells the caller to go on with the import, using the factor set
            // above.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
        /// <summary>
        /// Called from each of the three host checkbox handlers. It derives one HostFaceType from
        /// the boxes' combined state.
        /// </summary>
        private void setFaceBasedType()
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            // Wall and ceiling together give WallOrCeiling. MEPCurve counts only when neither is
            // checked, and no box checked gives None.
            if (this.ceilingBasedCheckBox.Checked && this.wallBasedCheckBox.Checked)
            {
                impItem.HostFaceType = HostFaceType.WallOrCeiling;
            }
            else if (this.ceilingBasedCheckBox.Checked)
            {
                impItem.HostFaceType = HostFaceType.Ceiling;
            }
            else if (this.wallBasedCheckBox.Checked)
            {
                impItem.HostFaceType = HostFaceType.Wall;
            }
            else if (this.mepCurveBasedCheckBox.Checked)
            {
                impItem.HostFaceType = HostFaceType.MEPCurve;
            }
            else
            {
                impItem.HostFaceType = HostFaceType.None;
            }
            // The entry for the item name is fetched and its host type overwritten, so the item
            // and the saved mapping always agree after a checkbox change.
            MappingFamily family = this.RIFFile.MappingFamilyDictionary.MappingFamily(impItem.Name);
            family.HostFaceType = impItem.HostFaceType;
        }

        private void ceilingBasedCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // MEP curve hosting is exclusive of wall and ceiling hosting, but wall and ceiling may
            // be combined.
            if (this.ceilingBasedCheckBox.Checked)
            {
                this.mepCurveBasedCheckBox.Checked = false;
            }
            this.setFaceBasedType();
        }

        /// <summary>
        /// Follows the same rule as the ceiling handler: checking wall clears MEP curve and then
        /// recomputes the host type.
        /// </summary>
        private void wallBasedCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.wallBasedCheckBox.Checked)
            {
                this.mepCurveBasedCheckBox.Checked = false;
            }
            this.setFaceBasedType();
        }

        private void mepCurveBasedCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking the other boxes re-enters their handlers, so setFaceBasedType runs
            // several times. The last call sees the final state.
            if (this.mepCurveBasedCheckBox.Checked)
            {
                this.wallBasedCheckBox.Checked = false;
                this.ceilingBasedCheckBox.Checked = false;
            }
            this.setFaceBasedType();
        }
        private void textBoxTempY_Leave(object sender, EventArgs e)
        {
            double temp;
            // Text that fails to parse in the current culture is ignored, and the previous value
            // stays in effect.
            if (double.TryParse(this.textBoxTempY.Text, out temp))
            {
                Application.TempY = temp;
            }
        }
        /// <summary>
        /// Uses the same parsing rule as the Y box. Text that cannot be parsed leaves
        /// Application.TempX unchanged.
        /// </summary>
        private void textBoxTempX_Leave(object sender, EventArgs e)
        {
            double temp;
            if (double.TryParse(this.textBoxTempX.Text, out temp))
            {
                Application.TempX = temp;
            }
        }

        private void flipCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            // Skips the write when the box was only set to match the item. The indexer expects a
            // mapping entry for the item name.
            if (impItem.Flip != this.flipCheckBox.Checked)
            {
                impItem.Flip = this.flipCheckBox.Checked;
                this.RIFFile.MappingFamilyDictionary[impItem.Name].Flip = impItem.Flip;
            }
        }

        private void handorientedCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            // Skips the write when the box was only set to match the item. The indexer expects a
            // mapping entry for the item name.
            if (impItem.Handoriented != this.handorientedCheckBox.Checked)
            {
                impItem.Handoriented = this.handorientedCheckBox.Checked;
                this.RIFFile.MappingFamilyDictionary[impItem.Name].HandOriented = impItem.Handoriented;
            }
        }

        /// <summary>
        /// Refreshes the service's Revit system types, then opens the system mapping dialog
        /// modally. InitializeComponent creates the button for this handler hidden.
        /// </summary>
        private void btnSystemMapping_Click(object sender, EventArgs e)
        {
            ImportCmd.ImpServiceSystem.setRevitSystemTypes();
            frmSystemMapping frmSysMap = new frmSystemMapping();
            frmSysMap.ShowDialog();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.saveMappingutton = new System.Windows.Forms.Button();
            this.readMappingButton = new System.Windows.Forms.Button();
            this.clearMappingButton = new System.Windows.Forms.Button();
            this.importedFamilyItemList = new System.Windows.Forms.ListBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.treeViewFamilies = new System.Windows.Forms.TreeView();
            this.handorientedCheckBox = new System.Windows.Forms.CheckBox();
            this.selectedItemLabel = new System.Windows.Forms.Label();
            this.flipCheckBox = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxTempY = new System.Windows.Forms.TextBox();
            this.textBoxTempX = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.clearButton = new System.Windows.Forms.Button();
            this.loadNewFamilyButton = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.wallBasedCheckBox = new System.Windows.Forms.CheckBox();
            this.mepCurveBasedCheckBox = new System.Windows.Forms.CheckBox();
            this.ceilingBasedCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonDimMappingUI = new System.Windows.Forms.Button();
            this.importInchValueCheckBox = new System.Windows.Forms.CheckBox();
            this.mappingDimensionsGrid = new RVTFabExchange.Import.DimMappingDataGridView();
            this.revitDimensionColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dimensionMapTypeColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.impDimensionColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusBIXFile = new System.Windows.Forms.ToolStripStatusLabel();
            System.Windows.Forms.Button cancelButton;
            System.Windows.Forms.Button okButton;
            System.Windows.Forms.Button btnSystemMapping;

            cancelButton = new System.Windows.Forms.Button();
            okButton = new System.Windows.Forms.Button();
            btnSystemMapping = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mappingDimensionsGrid)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            cancelButton.Location = new System.Drawing.Point(956, 522);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(75, 23);
            cancelButton.TabIndex = 5;
            cancelButton.Text = "&Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            okButton.Location = new System.Drawing.Point(865, 522);
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(75, 23);
            okButton.TabIndex = 4;
            okButton.Text = "&OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // btnSystemMapping
            // 
            btnSystemMapping.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            btnSystemMapping.Location = new System.Drawing.Point(525, 522);
            btnSystemMapping.Name = "btnSystemMapping";
            btnSystemMapping.Size = new System.Drawing.Size(118, 23);
            btnSystemMapping.TabIndex = 7;
            btnSystemMapping.Text = "&System Mapping";
            btnSystemMapping.UseVisualStyleBackColor = true;
            btnSystemMapping.Visible = false;
            btnSystemMapping.Click += new System.EventHandler(this.btnSystemMapping_Click);
            // 
            // saveMappingutton
            // 
            this.saveMappingutton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.saveMappingutton.Location = new System.Drawing.Point(155, 522);
            this.saveMappingutton.Name = "saveMappingutton";
            this.saveMappingutton.Size = new System.Drawing.Size(151, 23);
            this.saveMappingutton.TabIndex = 2;
            this.saveMappingutton.Text = "&Save Mapping ...";
            this.saveMappingutton.UseVisualStyleBackColor = true;
            this.saveMappingutton.Click += new System.EventHandler(this.saveMappingsButton_Click);
            // 
            // readMappingButton
            // 
            this.readMappingButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.readMappingButton.Location = new System.Drawing.Point(-2, 522);
            this.readMappingButton.Name = "readMappingButton";
            this.readMappingButton.Size = new System.Drawing.Size(151, 23);
            this.readMappingButton.TabIndex = 1;
            this.readMappingButton.Text = "&Read Mapping ...";
            this.readMappingButton.UseVisualStyleBackColor = true;
            this.readMappingButton.Click += new System.EventHandler(this.readMappingsButton_Click);
            // 
            // clearMappingButton
            // 
            this.clearMappingButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.clearMappingButton.Location = new System.Drawing.Point(312, 522);
            this.clearMappingButton.Name = "clearMappingButton";
            this.clearMappingButton.Size = new System.Drawing.Size(122, 23);
            this.clearMappingButton.TabIndex = 3;
            this.clearMappingButton.Text = "&Clear Mappings";
            this.clearMappingButton.UseVisualStyleBackColor = true;
            this.clearMappingButton.Click += new System.EventHandler(this.clearMappingsButton_Click);
            // 
            // importedFamilyItemList
            // 
            this.importedFamilyItemList.Dock = DockStyle.Fill;
            this.importedFamilyItemList.FormattingEnabled = true;
            this.importedFamilyItemList.Location = new System.Drawing.Point(0, 0);
            this.importedFamilyItemList.Margin = new System.Windows.Forms.Padding(0);
            this.importedFamilyItemList.Name = "importedFamilyItemList";
            this.importedFamilyItemList.Size = new System.Drawing.Size(147, 514);
            this.importedFamilyItemList.TabIndex = 1;
            this.importedFamilyItemList.SelectedIndexChanged += new System.EventHandler(this.itemList_SelectedIndexChanged);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(3, 2);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.handorientedCheckBox);
            this.splitContainer1.Panel2.Controls.Add(this.selectedItemLabel);
            this.splitContainer1.Panel2.Controls.Add(this.flipCheckBox);
            this.splitContainer1.Panel2.Controls.Add(this.label3);
            this.splitContainer1.Panel2.Controls.Add(this.label2);
            this.splitContainer1.Panel2.Controls.Add(this.textBoxTempY);
            this.splitContainer1.Panel2.Controls.Add(this.textBoxTempX);
            this.splitContainer1.Panel2.Controls.Add(this.label1);
            this.splitContainer1.Panel2.Controls.Add(this.clearButton);
            this.splitContainer1.Panel2.Controls.Add(this.loadNewFamilyButton);
            this.splitContainer1.Panel2.Controls.Add(this.groupBox4);
            this.splitContainer1.Panel2.Controls.Add(this.groupBox2);
            this.splitContainer1.Size = new System.Drawing.Size(1033, 514);
            this.splitContainer1.SplitterDistance = 512;
            this.splitContainer1.TabIndex = 0;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.importedFamilyItemList);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.treeViewFamilies);
            this.splitContainer2.Size = new System.Drawing.Size(512, 514);
            this.splitContainer2.SplitterDistance = 147;
            this.splitContainer2.TabIndex = 3;
            // 
            // treeViewFamilies
            // 
            this.treeViewFamilies.Dock = DockStyle.Fill;
            this.treeViewFamilies.Location = new System.Drawing.Point(0, 0);
            this.treeViewFamilies.Name = "treeViewFamilies";
            this.treeViewFamilies.Size = new System.Drawing.Size(361, 514);
            this.treeViewFamilies.TabIndex = 2;
            this.treeViewFamilies.DoubleClick += new System.EventHandler(this.treeViewFamilies_DoubleClick);
            // 
            // handorientedCheckBox
            // 
            this.handorientedCheckBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.handorientedCheckBox.Location = new System.Drawing.Point(179, 96);
            this.handorientedCheckBox.Name = "handorientedCheckBox";
            this.handorientedCheckBox.Size = new System.Drawing.Size(126, 17);
            this.handorientedCheckBox.TabIndex = 16;
            this.handorientedCheckBox.Text = "Hand oriented";
            this.handorientedCheckBox.UseVisualStyleBackColor = true;
            this.handorientedCheckBox.CheckedChanged += new System.EventHandler(this.handorientedCheckBox_CheckedChanged);
            // 
            // selectedItemLabel
            // 
            this.selectedItemLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.selectedItemLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.selectedItemLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.selectedItemLabel.Location = new System.Drawing.Point(9, 0);
            this.selectedItemLabel.Name = "selectedItemLabel";
            this.selectedItemLabel.Size = new System.Drawing.Size(498, 53);
            this.selectedItemLabel.TabIndex = 15;
            this.selectedItemLabel.Text = "Group\r\nFamily\r\nSymbol";
            // 
            // flipCheckBox
            // 
            this.flipCheckBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.flipCheckBox.Location = new System.Drawing.Point(6, 96);
            this.flipCheckBox.Name = "flipCheckBox";
            this.flipCheckBox.Size = new System.Drawing.Size(89, 17);
            this.flipCheckBox.TabIndex = 14;
            this.flipCheckBox.Text = "Flip";
            this.flipCheckBox.UseVisualStyleBackColor = true;
            this.flipCheckBox.CheckedChanged += new System.EventHandler(this.flipCheckBox_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(107, 72);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(17, 13);
            this.label3.TabIndex = 13;
            this.label3.Text = "Y:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(17, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "X:";
            // 
            // textBoxTempY
            // 
            this.textBoxTempY.Location = new System.Drawing.Point(130, 68);
            this.textBoxTempY.Name = "textBoxTempY";
            this.textBoxTempY.Size = new System.Drawing.Size(72, 20);
            this.textBoxTempY.TabIndex = 11;
            this.textBoxTempY.Leave += new System.EventHandler(this.textBoxTempY_Leave);
            // 
            // textBoxTempX
            // 
            this.textBoxTempX.Location = new System.Drawing.Point(23, 68);
            this.textBoxTempX.Name = "textBoxTempX";
            this.textBoxTempX.Size = new System.Drawing.Size(72, 20);
            this.textBoxTempX.TabIndex = 10;
            this.textBoxTempX.Leave += new System.EventHandler(this.textBoxTempX_Leave);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 53);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(103, 13);
            this.label1.TabIndex = 9;
            this.label1.Text = "Temporary Insertion:";
            // 
            // clearButton
            // 
            this.clearButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.clearButton.Location = new System.Drawing.Point(350, 67);
            this.clearButton.Name = "clearButton";
            this.clearButton.Size = new System.Drawing.Size(75, 23);
            this.clearButton.TabIndex = 8;
            this.clearButton.Text = "Clear";
            this.clearButton.UseVisualStyleBackColor = true;
            this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
            // 
            // loadNewFamilyButton
            // 
            this.loadNewFamilyButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.loadNewFamilyButton.Location = new System.Drawing.Point(431, 67);
            this.loadNewFamilyButton.Name = "loadNewFamilyButton";
            this.loadNewFamilyButton.Size = new System.Drawing.Size(87, 23);
            this.loadNewFamilyButton.TabIndex = 4;
            this.loadNewFamilyButton.Text = "Load Family ...";
            this.loadNewFamilyButton.UseVisualStyleBackColor = true;
            this.loadNewFamilyButton.Click += new System.EventHandler(this.loadFamilyButton_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.groupBox4.Controls.Add(this.wallBasedCheckBox);
            this.groupBox4.Controls.Add(this.mepCurveBasedCheckBox);
            this.groupBox4.Controls.Add(this.ceilingBasedCheckBox);
            this.groupBox4.Location = new System.Drawing.Point(0, 119);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(517, 69);
            this.groupBox4.TabIndex = 5;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Face based Family";
            // 
            // wallBasedCheckBox
            // 
            this.wallBasedCheckBox.AutoSize = true;
            this.wallBasedCheckBox.Location = new System.Drawing.Point(179, 19);
            this.wallBasedCheckBox.Name = "wallBasedCheckBox";
            this.wallBasedCheckBox.Size = new System.Drawing.Size(79, 17);
            this.wallBasedCheckBox.TabIndex = 1;
            this.wallBasedCheckBox.Text = "Wall based";
            this.wallBasedCheckBox.UseVisualStyleBackColor = true;
            this.wallBasedCheckBox.CheckedChanged += new System.EventHandler(this.wallBasedCheckBox_CheckedChanged);
            // 
            // mepCurveBasedCheckBox
            // 
            this.mepCurveBasedCheckBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.mepCurveBasedCheckBox.AutoSize = true;
            this.mepCurveBasedCheckBox.Location = new System.Drawing.Point(6, 42);
            this.mepCurveBasedCheckBox.Name = "mepCurveBasedCheckBox";
            this.mepCurveBasedCheckBox.Size = new System.Drawing.Size(112, 17);
            this.mepCurveBasedCheckBox.TabIndex = 2;
            this.mepCurveBasedCheckBox.Text = "MEP Curve based";
            this.mepCurveBasedCheckBox.UseVisualStyleBackColor = true;
            this.mepCurveBasedCheckBox.CheckedChanged += new System.EventHandler(this.mepCurveBasedCheckBox_CheckedChanged);
            // 
            // ceilingBasedCheckBox
            // 
            this.ceilingBasedCheckBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.ceilingBasedCheckBox.AutoSize = true;
            this.ceilingBasedCheckBox.Location = new System.Drawing.Point(6, 19);
            this.ceilingBasedCheckBox.Name = "ceilingBasedCheckBox";
            this.ceilingBasedCheckBox.Size = new System.Drawing.Size(89, 17);
            this.ceilingBasedCheckBox.TabIndex = 0;
            this.ceilingBasedCheckBox.Text = "Ceiling based";
            this.ceilingBasedCheckBox.UseVisualStyleBackColor = true;
            this.ceilingBasedCheckBox.CheckedChanged += new System.EventHandler(this.ceilingBasedCheckBox_CheckedChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.buttonDimMappingUI);
            this.groupBox2.Controls.Add(this.importInchValueCheckBox);
            this.groupBox2.Controls.Add(this.mappingDimensionsGrid);
            this.groupBox2.Location = new System.Drawing.Point(0, 194);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(517, 318);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "&Dimensions Map:";
            // 
            // buttonDimMappingUI
            // 
            this.buttonDimMappingUI.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.buttonDimMappingUI.Location = new System.Drawing.Point(411, 13);
            this.buttonDimMappingUI.Name = "buttonDimMappingUI";
            this.buttonDimMappingUI.Size = new System.Drawing.Size(98, 23);
            this.buttonDimMappingUI.TabIndex = 2;
            this.buttonDimMappingUI.Text = "&Edit Dimension ...";
            this.buttonDimMappingUI.UseVisualStyleBackColor = true;
            this.buttonDimMappingUI.Click += new System.EventHandler(this.buttonDimMappingUI_Click);
            // 
            // importInchValueCheckBox
            // 
            this.importInchValueCheckBox.AutoSize = true;
            this.importInchValueCheckBox.Location = new System.Drawing.Point(6, 19);
            this.importInchValueCheckBox.Name = "importInchValueCheckBox";
            this.importInchValueCheckBox.Size = new System.Drawing.Size(114, 17);
            this.importInchValueCheckBox.TabIndex = 1;
            this.importInchValueCheckBox.Text = "Import &Inch Values";
            this.importInchValueCheckBox.UseVisualStyleBackColor = true;
            // 
            // mappingDimensionsGrid
            // 
            this.mappingDimensionsGrid.AllowUserToAddRows = false;
            this.mappingDimensionsGrid.AllowUserToDeleteRows = false;
            this.mappingDimensionsGrid.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.mappingDimensionsGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.mappingDimensionsGrid.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.mappingDimensionsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.mappingDimensionsGrid.Columns.AddRange(new DataGridViewColumn[] {
            this.revitDimensionColumn,
            this.dimensionMapTypeColumn,
            this.impDimensionColumn});
            this.mappingDimensionsGrid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.mappingDimensionsGrid.Location = new System.Drawing.Point(6, 42);
            this.mappingDimensionsGrid.MultiSelect = false;
            this.mappingDimensionsGrid.Name = "mappingDimensionsGrid";
            this.mappingDimensionsGrid.RowHeadersVisible = false;
            this.mappingDimensionsGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.mappingDimensionsGrid.ShowEditingIcon = false;
            this.mappingDimensionsGrid.Size = new System.Drawing.Size(503, 270);
            this.mappingDimensionsGrid.StandardTab = true;
            this.mappingDimensionsGrid.TabIndex = 0;
            this.mappingDimensionsGrid.CellEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.mappingDimensionsGrid_CellEnter);
            this.mappingDimensionsGrid.CellLeave += new System.Windows.Forms.DataGridViewCellEventHandler(this.mappingDimensionsGrid_CellLeave);
            this.mappingDimensionsGrid.CellValidated += new System.Windows.Forms.DataGridViewCellEventHandler(this.mappingDimensionsGrid_CellValidated);
            this.mappingDimensionsGrid.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.mappingDimensionsGrid_CellValidating);
            this.mappingDimensionsGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.dimensionGrid_DataError);
            this.mappingDimensionsGrid.EditingControlShowing += new System.Windows.Forms.DataGridViewEditingControlShowingEventHandler(this.mappingDimensionsGrid_EditingControlShowing);
            // 
            // revitDimensionColumn
            // 
            this.revitDimensionColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.revitDimensionColumn.HeaderText = "Revit Dimensions";
            this.revitDimensionColumn.Name = "revitDimensionColumn";
            this.revitDimensionColumn.ReadOnly = true;
            // 
            // dimensionMapTypeColumn
            // 
            this.dimensionMapTypeColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.dimensionMapTypeColumn.DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.ComboBox;
            this.dimensionMapTypeColumn.DisplayStyleForCurrentCellOnly = true;
            this.dimensionMapTypeColumn.HeaderText = "Map Type";
            this.dimensionMapTypeColumn.Name = "dimensionMapTypeColumn";
            // 
            // impDimensionColumn
            // 
            this.impDimensionColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.impDimensionColumn.DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.ComboBox;
            this.impDimensionColumn.DisplayStyleForCurrentCellOnly = true;
            this.impDimensionColumn.HeaderText = "Item Dimensions";
            this.impDimensionColumn.Name = "impDimensionColumn";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripStatusBIXFile});
            this.statusStrip1.Location = new System.Drawing.Point(0, 560);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1038, 22);
            this.statusStrip1.TabIndex = 6;
            this.statusStrip1.Text = "statusStrip";
            // 
            // toolStripStatusBIXFile
            // 
            this.toolStripStatusBIXFile.Name = "toolStripStatusBIXFile";
            this.toolStripStatusBIXFile.Size = new System.Drawing.Size(119, 17);
            this.toolStripStatusBIXFile.Text = "toolStripStatusBIXFile";
            // 
            // MappingUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1038, 582);
            this.Controls.Add(btnSystemMapping);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.clearMappingButton);
            this.Controls.Add(this.saveMappingutton);
            this.Controls.Add(okButton);
            this.Controls.Add(this.readMappingButton);
            this.Controls.Add(cancelButton);
            this.Controls.Add(this.splitContainer1);
            this.Name = "MappingUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Load RIF";
            this.Shown += new System.EventHandler(this.MappingUI_Shown);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mappingDimensionsGrid)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Unbinding the data source empties the grid without changing any mapping list.
        /// </summary>
        private void clearMappingDimensionsGrid()
        {
            this.mappingDimensionsGrid.DataSource = null;
        }

        /// <summary>
        /// Rebinds the grid to one mapping list for a Family or MEPCurveType. The list is changed
        /// in place: it may be seeded, and its Dimension rows may be corrected.
        /// </summary>
        private void UpdateDimensions(Autodesk.Revit.DB.Element element, ref MappingDimensions mappingDimensions, List<ImpDimension> impDimensions)
        {
            this.clearMappingDimensionsGrid();
            // The grid is cleared first, so a null mapping leaves it empty.
            if (mappingDimensions == null) return;
            Autodesk.Revit.DB.Family family = element as Autodesk.Revit.DB.Family;
            MEPCurveType mepCurve = element as MEPCurveType;

            // An empty mapping is seeded from the Revit element's parameters. This is how a fresh
            // family or duct type selection gets its rows.
            if (mappingDimensions.Count == 0)
            {
                if (mepCurve != null)
                {
                    RevitUtils.lookForMEPCurveParameters(mepCurve, mappingDimensions);
                }
                else
                {
                    RevitUtils.lookForFamilyParameters(family, mappingDimensions);
                }
            }

            // The grid is bound only when the element is a Family or an MEPCurveType.
            if (mepCurve != null || family != null)
            {
                foreach (MappingDimension md in mappingDimensions)
                {
                    // Only Dimension rows are corrected here. Rows of the other map types are
                    // passed to DimMappingUI for checking.
                    if (md.DimTypeItem == DimType.Dimension)
                    {
                        bool found = false;
                        foreach (ImpDimension id in impDimensions)
                        {
                            if (md.ImpDimName == id.Name)
                            {
                                found = true;
                                break;
                            }
                        }
                        // A Dimension mapping whose imported name is no longer among the item's
                        // dimensions falls back to the first one. This requires the item to have
                        // at least one dimension.
                        if (!found)
                        {
                            md.ImpDimName = impDimensions[0].Name;
                        }
                    }
                    else
                    {
                        // Constant rows pass their constant value, and every other map type passes
                        // NaN.
                        DimMappingUI.CheckDimensions(impDimensions, md.ImpDimName, md.DimTypeItem == DimType.Constant ? md.ConstValue : double.NaN);
                    }
                }
                // Binds the grid to the list and fills the map type and item dimension columns
                // from the item's dimensions.
                DimMappingUI.SetGridDataSources(
                    mappingDimensions, 
                    impDimensions, 
                    this.mappingDimensionsGrid,
                    this.revitDimensionColumn,
                    this.dimensionMapTypeColumn,
                    this.impDimensionColumn);
            }
        }

        /// <summary>
        /// The lookup below also rebinds the grid and the host controls before the dialog opens.
        /// </summary>
        private void buttonDimMappingUI_Click(object sender, EventArgs e)
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            Autodesk.Revit.DB.Element element;
            MappingFamily mappingFamily;
            this.findFamilyOrCurve(impItem, out element, out mappingFamily);
            // The dialog opens only when the item maps to a loaded element.
            if (element != null && mappingFamily != null)
            {
                // The dialog edits the list held by the mapping entry itself, so its changes reach
                // the dictionary without a separate write.
                MappingDimensions mappingDimensions = mappingFamily.itemDimensionMappings;
                // The edit dialog is modal, and the grid is rebound from the edited list after it
                // closes.
                DimMappingUI dmUI = new DimMappingUI(ref mappingDimensions, impItem.ItemDimensions);
                dmUI.ShowDialog();
                this.UpdateDimensions(element, ref mappingDimensions, impItem.ItemDimensions);
            }
        }

        /// <summary>
        /// The grid handlers below forward to DimMappingUI, so this grid behaves the same as the
        /// one in the dimension dialog.
        /// </summary>
        private void dimensionGrid_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            DimMappingUI.dimensionGrid_DataError(sender, e);
        }
        private void mappingDimensionsGrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            DimMappingUI.MappingDimensionsGrid_EditingControlShowing(this.mappingDimensionsGrid, this.impDimensionColumn, e);
        }

        private void mappingDimensionsGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            DimMappingUI.MappingDimensionsGrid_CellValidating(this.mappingDimensionsGrid, this.impDimensionColumn, e);
        }

        private void mappingDimensionsGrid_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            DimMappingUI.MappingDimensionsGrid_CellEnter(sender, e);
        }
        private void mappingDimensionsGrid_CellLeave(object sender, DataGridViewCellEventArgs e)
        {
            DimMappingUI.MappingDimensionsGrid_CellLeave(sender, e);
        }

        private void mappingDimensionsGrid_CellValidated(object sender, DataGridViewCellEventArgs e)
        {
            DimMappingUI.MappingDimensionsGrid_CellValidated(this.mappingDimensionsGrid, this.impDimensionColumn, e);
        }

        /// <summary>
        /// Each entry is used as one alternative of a regular expression, so its characters keep
        /// their regex meaning. The match is unanchored, so substrings count. For example, "Pipe"
        /// and "Conduit" become "Pipe|Conduit", which also excludes the category "Pipe Fittings".
        /// </summary>
        private void initExcludeFamilies()
        {
            // The ExcludeFamilies object is given the folder of the add-in assembly.
            ExcludeFamilies excFams = new ExcludeFamilies(System.IO.Path.GetDirectoryName(Application.AssemblyPath));
            // Deserialize may replace excFams through ref, so the null check below runs on the
            // object it hands back.
            ExcludeFamilies.Deserialize(ref excFams);
            if (excFams.Families != null)
            {
                foreach (string str in excFams.Families)
                {
                    excludeFamilyPattern += str;
                    excludeFamilyPattern += '|';
                }
                // Removes the separator left after the last entry.
                excludeFamilyPattern = excludeFamilyPattern.Trim(new char[] { '|' });
            }
        }

        /// <summary>
        /// Called by initFamilies, both at startup and after each Load Family.
        /// </summary>
        private void initFamilyTree(IList<Autodesk.Revit.DB.Element> existingElements)
        {
            this.initExcludeFamilies();
            elementDictionary = new Dictionary<string, List<Autodesk.Revit.DB.Element>>();

            // Elements are grouped by category name. The collected kinds are Family and
            // MEPCurveType, and anything else has no category here and is skipped.
            foreach (Autodesk.Revit.DB.Element el in existingElements)
            {
                string category = null;
                Autodesk.Revit.DB.Family family = el as Autodesk.Revit.DB.Family;
                MEPCurveType curve = el as MEPCurveType;

                if (family != null)
                {
                    // A family is grouped under its FamilyCategory, and a duct type under its own
                    // Category.
                    category = family.FamilyCategory.Name;
                }
                else if (curve != null)
                {
                    category = curve.Category.Name;
                }
                if (category != null)
                {
                    // An empty pattern excludes nothing; a regex built from it would match every
                    // category.
                    if (!string.IsNullOrEmpty(excludeFamilyPattern))
                    {
                        // The match is case-sensitive, because no RegexOptions are passed.
                        Regex regex = new Regex(excludeFamilyPattern);
                        if (regex.IsMatch(category))
                        {
                            continue;
                        }
                    }
                    List<Autodesk.Revit.DB.Element> li;
                    // The first element of a category creates that category's list, and each later
                    // element is appended to it.
                    if (elementDictionary.TryGetValue(category, out li))
                    {
                        li.Add(el);
                    }
                    else
                    {
                        elementDictionary[category] = new List<Autodesk.Revit.DB.Element> { el}; 
                    }
                }
            }
            populateTree();
        }

        /// <summary>
        /// A depth-first, case-insensitive search that tests the node itself before its children
        /// and stops at the first match.
        /// </summary>
        private bool searchNode(TreeNode node, string text, ref TreeNode resultNode)
        {
            if (node.Text.Equals(text, StringComparison.CurrentCultureIgnoreCase))
            {
                resultNode = node;
                return true;
            }
            foreach (TreeNode child in node.Nodes)
            {
                if (this.searchNode(child, text, ref resultNode))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Selects the tree node of an item's current mapping. For example, a duct mapped with
        /// Family "Round Duct A" and Shape Round first finds node "Round", then looks for "Round
        /// Duct A" beneath it. The loop stops only when the second search succeeds; otherwise it
        /// goes on to the next category.
        /// </summary>
        private void setItemNode(ImpItem impItem)
        {
            if (this.treeViewFamilies.Nodes != null && impItem.FamilySymbolName != null)
            {
                string groupName = null;
                // Family mappings are found under their family node. Duct types are found under
                // the node for their connector profile shape. An Invalid shape means there is no
                // node to select.
                if (!impItem.FamilySymbolName.Equals(Constants.MEPCurveType))
                {
                    groupName = impItem.Family;
                }
                else if (impItem.Shape != ConnectorProfileType.Invalid)
                {
                    // The profile node's text is the enum name, exactly as populateTree creates
                    // it.
                    groupName = impItem.Shape.ToString();
                }

                if (groupName != null)
                {
                    // Each category node is searched in turn, and the family or profile name may
                    // match at any depth under it.
                    foreach (TreeNode treeNode in this.treeViewFamilies.Nodes) 
                    {
                        TreeNode node = null;
                        if (this.searchNode(treeNode, groupName, ref node))
                        {
                            // Focus is given before selecting, so the selected node shows
                            // highlighted.
                            this.treeViewFamilies.Focus();
                            // The second search starts from the group node found, so an equal name
                            // in another category is not picked.
                            groupName = impItem.FamilySymbolName.Equals(Constants.MEPCurveType) ? impItem.Family : impItem.FamilySymbolName;
                            if (this.searchNode(node, groupName, ref node))
                            {
                                node.Expand();
                                this.treeViewFamilies.SelectedNode = node;
                                break;
                            }
                        }
                    }
                }
            }
        }
        private void setItemNode()
        {
            this.setItemNode(this.importedFamilyItemList.SelectedItem as ImpItem);
        }

        /// <summary>
        /// Builds up to three levels. The top level is categories. Below them are families, duct
        /// profiles or plain types. The third level holds family symbols or duct types.
        /// </summary>
        private void populateTree()
        {
            this.treeViewFamilies.Nodes.Clear();
            // Categories are sorted by name; elements keep the collector's order.
            List<string> keys = new List<string>(elementDictionary.Keys);
            // Sorted with the default string comparer, which follows the current culture.
            keys.Sort();

            foreach (string key in keys)
            {
                TreeNode groupNode = new TreeNode(key);
                this.treeViewFamilies.Nodes.Add(groupNode);
                List<Autodesk.Revit.DB.Element> elements = elementDictionary[key];
                foreach (Autodesk.Revit.DB.Element element in elements)
                {
                    Autodesk.Revit.DB.Family family = element as Autodesk.Revit.DB.Family;
                    if (family != null)
                    {
                        TreeNode elementNode = new TreeNode(element.Name);
                        elementNode.Tag = element;
                        groupNode.Nodes.Add(elementNode);
                        // Each symbol becomes a leaf tagged with its FamilySymbol, and the
                        // double-click handler relies on that tag.
                        foreach (FamilySymbol symbol in family.Symbols)
                        {
                            TreeNode symbolNode = new TreeNode(symbol.Name);
                            symbolNode.Tag = symbol;
                            elementNode.Nodes.Add(symbolNode);
                        }
                        continue;
                    }
                    // Duct and flex duct types with a known shape are nested under one profile
                    // node per category, reused if it already exists. Other types become direct
                    // leaves of the category.
                    if (element as Autodesk.Revit.DB.Mechanical.DuctType != null || element as Autodesk.Revit.DB.Mechanical.FlexDuctType != null)
                    {
                        ConnectorProfileType connectorProfileType;
                        // A duct type whose shape GetMEPCurveTypeShape does not report falls
                        // through and becomes a plain leaf under the category.
                        if (RevitUtils.GetMEPCurveTypeShape(element as MEPCurveType, out connectorProfileType))
                        {
                            TreeNode profileNode = null;
                            // An existing profile node is reused, so each shape appears once per
                            // category.
                            if (!this.searchNode(groupNode, connectorProfileType.ToString(), ref profileNode))
                            {
                                profileNode = new TreeNode(connectorProfileType.ToString());
                                groupNode.Nodes.Add(profileNode);
                            }
                            TreeNode curveNode = new TreeNode(element.Name);
                            curveNode.Tag = element;
                            profileNode.Nodes.Add(curveNode);
                            continue;
                        }
                    }
                    TreeNode typeNode = new TreeNode(element.Name);
                    typeNode.Tag = element;
                    groupNode.Nodes.Add(typeNode);
                }
            }
        }

        /// <summary>
        /// Returns the category of the first element named like the item's family, ignoring case,
        /// or an empty string if there is none.
        /// </summary>
        private string findGroup(ImpItem item)
        {
            // Categories are visited in dictionary order, and the first matching name ends the
            // search. findFamilyOrCurve keeps the last match instead.
            foreach (KeyValuePair<string,List<Autodesk.Revit.DB.Element>> kvp in elementDictionary)
            {
                foreach (Autodesk.Revit.DB.Element element in kvp.Value)
                {
                    if (element.Name.Equals(item.Family, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return kvp.Key;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs the one-argument lookup on the item currently selected in the list.
        /// </summary>
        private void findFamilyOrCurve()
        {
            this.findFamilyOrCurve(this.importedFamilyItemList.SelectedItem as ImpItem);
        }

        /// <summary>
        /// Called on every change of selection.
        /// </summary>
        private void findFamilyOrCurve(ImpItem selectedItem)
        {
            // An unmapped item leaves the grid and the option checkboxes as they were.
            if (selectedItem.Family == null)
            {
                return;
            }
            Autodesk.Revit.DB.Element selectedElement;
            MappingFamily mappingFamily;
            this.findFamilyOrCurve(selectedItem, out selectedElement, out mappingFamily);
        }
        /// <summary>
        /// Returns the element whose name matches the item's Family, together with that item's
        /// mapping entry. Both are null when no element matches or the guard below returns early.
        /// </summary>
        private void findFamilyOrCurve(ImpItem selectedItem, out Autodesk.Revit.DB.Element selectedElement, out MappingFamily family)
        {
            selectedElement = null;
            family = null;
            // Nothing is looked up before the constructor finishes or before the tree has been
            // built.
            if (this.elementDictionary == null || !initializingComplete)
            {
                return;
            }
            foreach (KeyValuePair<string, List<Autodesk.Revit.DB.Element>> kvp in this.elementDictionary)
            {
                foreach (Autodesk.Revit.DB.Element element in kvp.Value)
                {
                    // No break here: when several elements share the name, the last one found
                    // across the categories is used.
                    if (element.Name.Equals(selectedItem.Family, StringComparison.CurrentCultureIgnoreCase))
                    {
                        selectedElement = element;
                    }
                }
            }

            // Besides the lookup, this refreshes the dimension grid and the host, flip and hand
            // controls for the item.
            if (selectedElement != null)
            {
                // MappingFamily is called with the item name, and the grid is bound to that
                // entry's dimension list.
                family = this.RIFFile.MappingFamilyDictionary.MappingFamily(selectedItem.Name);
                MappingDimensions mappingDimensions = family.itemDimensionMappings;
                this.UpdateDimensions(selectedElement, ref mappingDimensions, selectedItem.ItemDimensions);
            }
            else
            {
                this.clearMappingDimensionsGrid();
            }
            // Runs also when no element matches, so the flip, hand and host controls still follow
            // the item.
            this.checkFamilyControlEnablings(selectedItem);
        }

        /// <summary>
        /// Assigns a family symbol picked in the tree to the selected item and rebuilds its
        /// dimension mappings.
        /// </summary>
        private void setFamilyItemMapping(Autodesk.Revit.DB.Family family, FamilySymbol symbol)
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            // Picking the symbol that is already mapped returns here, so its edited dimension
            // mappings are kept. Any other pick resets hosting and clears the dimensions.
            if (impItem.Family != null && impItem.FamilySymbolName != null && impItem.Family.Equals(family.Name, StringComparison.CurrentCultureIgnoreCase) && impItem.FamilySymbolName.Equals(symbol.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }
            impItem.Family = family.Name;
            impItem.FamilySymbol = symbol;
            // A new target starts on the item with no host face type.
            impItem.HostFaceType = HostFaceType.None;
            // DimensionMappings is called with the item, family and symbol names. The list it
            // returns is then cleared and refilled.
            MappingDimensions mappingDimensions = this.RIFFile.MappingFamilyDictionary.DimensionMappings(impItem.Name, family.Name, symbol.Name);
            mappingDimensions.Clear();
            // The list was just cleared, so UpdateDimensions refills it from the family's
            // parameters.
            this.UpdateDimensions(family, ref mappingDimensions, impItem.ItemDimensions);
            // Updates the label so it shows the new family, and the flip and hand boxes so they
            // match the item.
            this.setItemLabel();
        }

        private void setMEPCurveItemMapping(MEPCurveType curve)
        {
            ImpItem impItem = this.importedFamilyItemList.SelectedItem as ImpItem;
            // A duct type is compared by name only. The stored symbol name for it is always
            // "MEPCurveType", matching the sentinel tested in checkFamilyControlEnablings and
            // setItemNode.
            if (impItem.Family != null && impItem.FamilySymbolName != null && impItem.Family.Equals(curve.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }
            // The duct type name goes into Family, which is the value findFamilyOrCurve and
            // setItemNode match against element names.
            impItem.Family = curve.Name;
            // With no symbol, checkFamilyControlEnablings leaves the host checkboxes disabled the
            // next time it runs for this item.
            impItem.FamilySymbol = null;
            impItem.HostFaceType = HostFaceType.None;
            MappingDimensions mappingDimensions = this.RIFFile.MappingFamilyDictionary.DimensionMappings(impItem.Name, curve.Name, Constants.MEPCurveType);
            mappingDimensions.Clear();
            this.UpdateDimensions(curve, ref mappingDimensions, impItem.ItemDimensions);
            this.setItemLabel();
        }

        private void treeViewFamilies_DoubleClick(object sender, EventArgs e)
        {
            TreeNode treeNode = this.treeViewFamilies.SelectedNode;
            // Only leaf nodes are accepted. These are family symbols, and duct types or other
            // types that have no children. A symbol's parent node carries the Family in its Tag,
            // as built in populateTree. A family node with no symbols is a leaf tagged with a
            // Family, so it is ignored.
            if (treeNode != null && treeNode.Nodes.Count == 0)
            {
                Autodesk.Revit.DB.Element element = treeNode.Tag as Autodesk.Revit.DB.Element;
                if (element != null)
                {
                    FamilySymbol symbol = element as FamilySymbol;
                    if (symbol != null)
                    {
                        // A symbol node's parent is its family node, which populateTree tagged
                        // with the Family.
                        Autodesk.Revit.DB.Family family = treeNode.Parent.Tag as Autodesk.Revit.DB.Family;
                        this.setFamilyItemMapping(family, symbol);
                        return;
                    }
                    MEPCurveType curve = element as MEPCurveType;
                    if (curve != null)
                    {
                        this.setMEPCurveItemMapping(curve);
                    }
                }
            }
        }

        #endregion
    }
}
