using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CRUtil
{
    // The main window: the domain controller (left empty, one of the domain's is found), the
    // output folder, the user and the domain. The button writes the four reports with
    // PKIADClass.DoTheJob and then shows the rows that the reports were written from.
    public class FormCRUtil : Form
    {
        public static List<CredRoamLVRDataClass.CAttrReplMetaData> currentAttribute = new List<CredRoamLVRDataClass.CAttrReplMetaData>();
        public static List<CredRoamLVRDataClass.CObjReplMetaData> currentObject = new List<CredRoamLVRDataClass.CObjReplMetaData>();
        public static List<CredRoamADDataClass.CAttrADData> currentADAttribute = new List<CredRoamADDataClass.CAttrADData>();
        public static List<CredRoamADDataClass.CObjADData> currentADObject = new List<CredRoamADDataClass.CObjADData>();

        TextBox textBoxDC = new TextBox();
        TextBox textBoxFolder = new TextBox();
        TextBox textBoxUser = new TextBox();
        TextBox textBoxDomain = new TextBox();
        DataGridView[] grids = new DataGridView[4];

        public FormCRUtil()
        {
            Text = "CRUtil - credential roaming data";
            ClientSize = new Size(1000, 600);

            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            addField(fields, "Domain controller (empty: find one)", textBoxDC);
            addField(fields, "Output folder", textBoxFolder);
            addField(fields, "User (sAMAccountName or DN)", textBoxUser);
            addField(fields, "Domain", textBoxDomain);
            Button buttonRun = new Button { Text = "Get roaming data", AutoSize = true };
            buttonRun.Click += buttonRun_Click;
            fields.Controls.Add(buttonRun, 1, 4);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            string[] titles = { "LVR attribute data", "LVR object data", "AD attribute data", "AD object data" };
            for (int i = 0; i < grids.Length; i++)
            {
                grids[i] = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
                TabPage page = new TabPage(titles[i]);
                page.Controls.Add(grids[i]);
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
            Controls.Add(fields);
        }

        static void addField(TableLayoutPanel fields, string label, TextBox textBox)
        {
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            textBox.Dock = DockStyle.Fill;
            fields.Controls.Add(textBox);
        }

        void buttonRun_Click(object sender, EventArgs e)
        {
            PKIADClass.DoTheJob(textBoxDC.Text, textBoxFolder.Text, textBoxUser.Text, textBoxDomain.Text);
            object[] rows = { currentAttribute, currentObject, currentADAttribute, currentADObject };
            for (int i = 0; i < grids.Length; i++)
            {
                grids[i].DataSource = null;
                grids[i].DataSource = rows[i];
            }
        }
    }
}
