/*
 * Tests CommFunc's form binding on a Panel of smart boxes. BuildList collects the enabled smart
 * boxes into a Hashtable keyed by column name. Entity2View and View2Entity copy a DataTable row
 * into those boxes and back. ClearList empties the boxes, and SwitchControl locks them.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using Renlera.Common.SmartControl;
using Xunit;

namespace Renlera.Common.Tests
{
    public class FormBindingTests
    {
        /// <summary>
        /// Creates a box of type T with the given name and adds it to parent, because BuildList
        /// finds boxes through the parent's Controls.
        /// </summary>
        private static T Box<T>(Control parent, string name) where T : Control, new()
        {
            T box = new T();
            box.Name = name;
            parent.Controls.Add(box);
            return box;
        }

        [Fact]
        public void Entity2View_And_View2Entity_RoundTripTheCurrentRow()
        {
            Panel panel = new Panel();
            Box<scTextBox>(panel, "txtMainCOP_NAME");
            Box<scCodeTextBox>(panel, "txtMainTRADE_CODE");
            Box<scScaleTextBox>(panel, "txtMainAMOUNT");
            Box<scDateTextBox>(panel, "txtMainI_DATE");
            Box<scDateTextBox>(panel, "txtMainD_DATE");
            // Each box is named txtMain followed by the column it binds to, and the list is keyed
            // by that column name.
            Hashtable list = CommFunc.BuildList(panel);

            DataTable entity = new DataTable();
            entity.Columns.Add("COP_NAME", typeof(string));
            entity.Columns.Add("TRADE_CODE", typeof(string));
            entity.Columns.Add("AMOUNT", typeof(decimal));
            entity.Columns.Add("I_DATE", typeof(DateTime));
            entity.Columns.Add("D_DATE", typeof(string));
            entity.Rows.Add("示例", "3122480001", 12.5m, new DateTime(2024, 1, 31), "2024-01-31 08:30:15");
            CommFunc.CommBindingContext = new BindingContext();

            CommFunc.Entity2View(list, entity);
            Assert.Equal("3122480001", ((scCodeTextBox)CommFunc.FindControl(list, "TRADE_CODE")).Code);
            ((scScaleTextBox)CommFunc.FindControl(list, "AMOUNT")).Value = "7.25";
            CommFunc.FindControl(list, "COP_NAME").Text = "其他";

            CommFunc.View2Entity(list, entity);
            // The edited name and amount come back, with "7.25" parsed into the decimal column.
            // The date string "2024-01-31 08:30:15" in a string column comes back as
            // "20240131083015000", the yyyyMMddHHmmssfff form.
            Assert.Equal(new object[] { "其他", "3122480001", 7.25m, new DateTime(2024, 1, 31), "20240131083015000" }, entity.Rows[0].ItemArray);

            ((scScaleTextBox)CommFunc.FindControl(list, "AMOUNT")).Value = "x";
            CommFunc.View2Entity(list, entity);
            // Text that does not parse as the decimal column's type is written back as DBNull
            // instead of making View2Entity fail.
            Assert.Equal(DBNull.Value, entity.Rows[0]["AMOUNT"]);
        }

        [Fact]
        public void BuildList_KeysEnabledSmartBoxesByNameAfterTheirPrefix()
        {
            Panel panel = new Panel();
            scTextBox name = Box<scTextBox>(panel, "txtMaincop_name");
            Box<scTextBox>(panel, "txtMainAMOUNT").Enabled = false;
            Box<TextBox>(panel, "txtMainMEMO");
            Hashtable list = CommFunc.BuildList(panel);
            // Only the enabled sc box is kept; the disabled box and the plain TextBox are left
            // out. The key is the name after txtMain in upper case, so txtMaincop_name becomes
            // COP_NAME.
            Assert.Equal(new object[] { "COP_NAME" }, new ArrayList(list.Keys).ToArray());
            Assert.Same(name, list["COP_NAME"]);
        }

        [Fact]
        public void ClearList_And_SwitchControl()
        {
            Panel panel = new Panel();
            scCodeTextBox code = Box<scCodeTextBox>(panel, "txtMainTRADE_CODE");
            code.Code = "3122480001";
            CommFunc.ClearList(CommFunc.BuildList(panel));
            Assert.Equal(string.Empty, code.Code);

            // SwitchControl with false makes the box read-only and takes it out of the tab order.
            CommFunc.SwitchControl(code, false);
            Assert.True(code.ReadOnly);
            Assert.False(code.TabStop);
        }
    }
}
