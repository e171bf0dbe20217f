using Rebex.Net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace Galrelia
{
    public partial class frmMain : Form
    {
        private void CreateTextInputCombustible(TabPage tab_page, int start_idx, bool ro)
        {
            // imposta index per spostamento tra i controlli
            this._focus_index = 1;
            tab_page.SuspendLayout();

            tab_page.BackColor = System.Drawing.SystemColors.Control;
            int num = 28;
            for (int fu = 1; fu <= 16; fu++)
            {
                Label label = new System.Windows.Forms.Label();
                tab_page.Controls.Add(label);
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.Text = (fu + start_idx).ToString();
                label.Size = new Size(25, 23);
                label.Location = new Point(2, 53 + num * (fu - 1));
                label.Font = new Font(label.Font.FontFamily, 8f, FontStyle.Regular);
                label.BackColor = System.Drawing.SystemColors.Control;
                TextInput textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtNomeComb" + (fu + start_idx).ToString(), new Point(37, 53 + num * (fu - 1)), new Size(95, 23), false, 0m, 0m, 17, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtCO2max" + (fu + start_idx).ToString(), new Point(142, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 100m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtA1_" + (fu + start_idx).ToString(), new Point(200, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 10m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtA2_" + (fu + start_idx).ToString(), new Point(258, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 10m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtB_" + (fu + start_idx).ToString(), new Point(316, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 0.1m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtCOconv" + (fu + start_idx).ToString(), new Point(374, 53 + num * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtNOconv" + (fu + start_idx).ToString(), new Point(432, 53 + num * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtNOxconv" + (fu + start_idx).ToString(), new Point(490, 53 + num * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtSOxconv" + (fu + start_idx).ToString(), new Point(548, 53 + num * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtPCI" + (fu + start_idx).ToString(), new Point(606, 53 + num * (fu - 1)), new Size(55, 23), true, 1000m, 65535m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtPCS" + (fu + start_idx).ToString(), new Point(664, 53 + num * (fu - 1)), new Size(55, 23), true, 1000m, 65535m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtmH2O" + (fu + start_idx).ToString(), new Point(722, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 10m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtmAria" + (fu + start_idx).ToString(), new Point(780, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 100m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtVGasDry" + (fu + start_idx).ToString(), new Point(838, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 100m, 32767, tab_page, ro);
                if (!ro)
                {
                    textInput = new TextInput();
                    tab_page.Controls.Add(textInput);
                    this.SetupTI(textInput, "txtRho" + (fu + start_idx).ToString(), new Point(896, 53 + num * (fu - 1)), new Size(55, 23), true, 0m, 10000m, 32767, tab_page, ro);
                }
                if (!ro)
                {
                    UserCombo userCombo = new UserCombo();
                    tab_page.Controls.Add(userCombo);
                    this.SetupUserCombo(userCombo, "txtPhaseUser" + (fu + start_idx).ToString(), new Point(954, 53 + num * (fu - 1)), new Size(70, 22), tab_page, ro);
                }
            }
            tab_page.ResumeLayout(false);
            tab_page.Update();
        }

        private void SetupTI(TextInput ti, string Name, Point Location, Size Size, bool Numeric, decimal Min, decimal Max, int MaxLength, Control FocusBox, bool ro)
        {
            ti.Name = Name;
            ti.Location = Location;
            ti.Size = Size;
            ti.MinValue = Min;
            ti.MaxValue = Max;
            ti.IsNumeric = Numeric;
            ti.MaxLength = MaxLength;
            ti.FocusBox = FocusBox;
            ti.FocusIndex = this._focus_index;

            if (ro)
            {
                ((TextInput)ti).TextEnabled = false;
            }
            else
            {
                ((TextInput)ti).TextEnabled = true;
            }

            ti.Font = new Font("Arial", 8);
            ++this._focus_index;
        }

        private void SetupUserCombo(UserCombo cmb, string Name, Point Location, Size Size, Control FocusBox, bool ro)
        {
            cmb.Name = Name;
            cmb.Location = Location;
            cmb.Size = Size;
            cmb.FocusIndex = this._focus_index;

            if (ro)
            {
                ((UserCombo)cmb).Enabled = false;
            }
            else
            {
                ((UserCombo)cmb).Enabled = true;
            }

            cmb.Font = new Font("Arial", 8);
            ++this._focus_index;
        }

        private void SetInputTextFont(Control ctrl, Font f)
        {
            foreach (Control control in ctrl.Controls)
            {
                this.SetInputTextFont(control, f);
                if (control is TextBox)
                {
                    control.Font = f;
                }
            }
        }

        private void SetFuelsLabels(Font f)
        {
            foreach (object obj in this.tabPageFixedFuels.Controls)
            {
                Control control = (Control)obj;
                if (control is Label)
                {
                    control.Font = f;
                }
            }
            foreach (object obj2 in this.tabPageUserFuels.Controls)
            {
                Control control2 = (Control)obj2;
                if (control2 is Label)
                {
                    control2.Font = f;
                }
            }
        }

        private void txtDiluitorThres_Leave(object sender, EventArgs e)
        {
            ushort num = 0;
            ushort num2 = 0;
            if (ushort.TryParse(this.txtDiluitorThres.Text, out num))
            {
                if (num >= 100 && num <= 3000)
                {
                    num2 = (ushort)(Math.Round((double)num / 100.0, 0) * 100.0);
                }
                else
                {
                    num2 = (ushort)(Math.Round((double)num / 500.0, 0) * 500.0);
                }
                if (num2 != num)
                {
                    this.txtDiluitorThres.Text = num2.ToString();
                }
            }
        }

        private void cmbLingua_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this._chemist_comm.IsConnected)
            {
                Communication.LinguaDispositivo linguaDispositivo = (Communication.LinguaDispositivo)this.cmbLingua.SelectedItem;
                byte[] array;
                if (linguaDispositivo.CodiceLingua != this._chemist_data._ConfigOperator.language && this._chemist_comm.ReadCombustibiliLingua(linguaDispositivo.CodiceLingua, out array))
                {
                    this._chemist_data._ConfigOperator.language = linguaDispositivo.CodiceLingua;
                    for (int i = 0; i < 16; i++)
                    {
                        int num = 128;
                        byte[] array2 = new byte[num];
                        Buffer.BlockCopy(array, num * i, array2, 0, array2.Length);
                        CopyStruct<ChemistStruct.CoefUNI10389>.ByteToStruct(ref this._chemist_data._CoefUNI10389[i], array2);
                        byte[] array3 = new byte[num - 2];
                        Buffer.BlockCopy(array2, 0, array3, 0, array3.Length);
                        ushort value = CRC.CalcCRC(array3, "anewznfbes");
                        this._chemist_data._CoefUNI10389[i].crc16 = value;
                    }
                    this.LoadDataFiledsCombustibili();
                    this.UpdateComboBox();
                }
            }
        }

        private void btnSaveDefaultCombustibili_Click_1(object sender, EventArgs e)
        {
        }

        private void btnDefaultCombustibili_Click_1(object sender, EventArgs e)
        {
        }

        private void btnResetCombustibile_Click_1(object sender, EventArgs e)
        {
        }

        private bool GetPlantCalculation(int index)
        {
            byte[] retAnalysis;
            if (this._chemist_comm.ReadPlantAnalysis((short)index, out retAnalysis))
            {
                if (retAnalysis != null)
                {
                    BinaryReader binaryReader = new BinaryReader(new MemoryStream(retAnalysis));
                    ChemistStruct.PLANT plant = default(ChemistStruct.PLANT);
                    CopyStruct<ChemistStruct.PLANT>.ByteToStruct(ref plant, binaryReader);
                    for (int i = 0; i < 4; i++)
                    {
                        CopyStruct<ChemistStruct.ANALYSIS>.ByteToStruct(ref this._chemist_data._analysis[i, index], binaryReader);
                        CopyStruct<ChemistStruct.CALCULATION>.ByteToStruct(ref this._chemist_data._calculation[i, index], binaryReader);
                    }
                    binaryReader.Close();
                    this._chemist_data._calc_read[index] = true;
                    return true;
                }
                return false;
            }
            return false;
        }

        private List<GasAnalysis> BuildListGasAnalysis(int index)
        {
            List<GasAnalysis> list = new List<GasAnalysis>();
            if (!this._chemist_data._calc_read[index])
            {
                return list;
            }
            ChemistStruct.PLANT plant = this._chemist_data._plant[index];
            ChemistStruct.CALCULATION[] array = new ChemistStruct.CALCULATION[4];
            array[0] = this._chemist_data._calculation[0, index];
            array[1] = this._chemist_data._calculation[1, index];
            array[2] = this._chemist_data._calculation[2, index];
            array[3] = this._chemist_data._calculation[3, index];
            ChemistStruct.ANALYSIS[] array2 = new ChemistStruct.ANALYSIS[4];
            array2[0] = this._chemist_data._analysis[0, index];
            array2[1] = this._chemist_data._analysis[1, index];
            array2[2] = this._chemist_data._analysis[2, index];
            array2[3] = this._chemist_data._analysis[3, index];
            decimal d;
            F24.F24STATE f24STATE;
            F24.F24TYPE type;
            bool flag;
            int num;
            GasAnalysis gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(array2[3].gas1, out d, out f24STATE, out type, out flag, out num);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                array2[0].gas1,
                array2[1].gas1,
                array2[2].gas1,
                array2[3].gas1
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                array[0].gas1_ref0,
                array[1].gas1_ref0,
                array[2].gas1_ref0,
                array[3].gas1_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                array[0].gas1_refO2,
                array[1].gas1_refO2,
                array[2].gas1_refO2,
                array[3].gas1_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(array2[3].gas2, out d, out f24STATE, out type, out flag, out num);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                array2[0].gas2,
                array2[1].gas2,
                array2[2].gas2,
                array2[3].gas2
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                array[0].gas2_ref0,
                array[1].gas2_ref0,
                array[2].gas2_ref0,
                array[3].gas2_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                array[0].gas2_refO2,
                array[1].gas2_refO2,
                array[2].gas2_refO2,
                array[3].gas2_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(array2[3].gas3, out d, out f24STATE, out type, out flag, out num);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                array2[0].gas3,
                array2[1].gas3,
                array2[2].gas3,
                array2[3].gas3
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                array[0].gas3_ref0,
                array[1].gas3_ref0,
                array[2].gas3_ref0,
                array[3].gas3_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                array[0].gas3_refO2,
                array[1].gas3_refO2,
                array[2].gas3_refO2,
                array[3].gas3_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(array2[3].gas4, out d, out f24STATE, out type, out flag, out num);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                array2[0].gas4,
                array2[1].gas4,
                array2[2].gas4,
                array2[3].gas4
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                array[0].gas4_ref0,
                array[1].gas4_ref0,
                array[2].gas4_ref0,
                array[3].gas4_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                array[0].gas4_refO2,
                array[1].gas4_refO2,
                array[2].gas4_refO2,
                array[3].gas4_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(array[3].gasNOx, out d, out f24STATE, out type, out flag, out num);
            if (f24STATE == F24.F24STATE.MEAS_OK)
            {
                gasAnalysis.TYPE = F24.F24TYPE.TYPE_TrueNOx;
                gasAnalysis.gas = new int[]
                {
                    array[0].gasNOx,
                    array[1].gasNOx,
                    array[2].gasNOx,
                    array[3].gasNOx
                };
                gasAnalysis.gas_ref0 = new int[]
                {
                    array[0].gasNOx_ref0,
                    array[1].gasNOx_ref0,
                    array[2].gasNOx_ref0,
                    array[3].gasNOx_ref0
                };
                gasAnalysis.gas_refO2 = new int[]
                {
                    array[0].gasNOx_refO2,
                    array[1].gasNOx_refO2,
                    array[2].gasNOx_refO2,
                    array[3].gasNOx_refO2
                };
                gasAnalysis.trueNOx = (type == F24.F24TYPE.TYPE_TrueNOx || type == F24.F24TYPE.TYPE_TrueNOx_LOW);
                list.Add(gasAnalysis);
            }
            return list;
        }
    }
}
