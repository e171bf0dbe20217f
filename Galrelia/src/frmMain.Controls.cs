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
        /// <summary>
        /// Builds 16 rows of fuel inputs; start_idx offsets both the shown numbers and the control
        /// names, e.g. start_idx 16 gives rows 17-32 and names such as txtNomeComb17. With ro the
        /// inputs are disabled and the Rho and phase columns are left out.
        /// </summary>
        private void CreateTextInputCombustible(TabPage tab_page, int start_idx, bool ro)
        {
            // imposta index per spostamento tra i controlli
            this._focus_index = 1;
            // Up to 272 controls are added (16 rows of label plus 14 or 16 inputs);
            // ResumeLayout(false) skips the layout pass on resume.
            tab_page.SuspendLayout();

            tab_page.BackColor = System.Drawing.SystemColors.Control;
            int row_height = 28;
            // Each row takes 14 focus indexes, 16 when editable, so they run 1-224 read-only or
            // 1-256 editable, row by row and left to right.
            for (int fu = 1; fu <= 16; fu++)
            {
                Label label = new System.Windows.Forms.Label();
                tab_page.Controls.Add(label);
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.Text = (fu + start_idx).ToString();
                label.Size = new Size(25, 23);
                // Rows are 28 pixels apart from y=53, so row 16 sits at y=473.
                label.Location = new Point(2, 53 + row_height * (fu - 1));
                label.Font = new Font(label.Font.FontFamily, 8f, FontStyle.Regular);
                label.BackColor = System.Drawing.SystemColors.Control;
                TextInput textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                // Free text up to 17 characters; every other input in the row is numeric with the
                // range given.
                this.SetupTI(textInput, "txtNomeComb" + (fu + start_idx).ToString(), new Point(37, 53 + row_height * (fu - 1)), new Size(95, 23), false, 0m, 0m, 17, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtCO2max" + (fu + start_idx).ToString(), new Point(142, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 100m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtA1_" + (fu + start_idx).ToString(), new Point(200, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 10m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtA2_" + (fu + start_idx).ToString(), new Point(258, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 10m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtB_" + (fu + start_idx).ToString(), new Point(316, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 0.1m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                // The CO, NO, NOx and SOx conversion factors share the range 0.5-5.
                this.SetupTI(textInput, "txtCOconv" + (fu + start_idx).ToString(), new Point(374, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtNOconv" + (fu + start_idx).ToString(), new Point(432, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtNOxconv" + (fu + start_idx).ToString(), new Point(490, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtSOxconv" + (fu + start_idx).ToString(), new Point(548, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0.5m, 5m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtPCI" + (fu + start_idx).ToString(), new Point(606, 53 + row_height * (fu - 1)), new Size(55, 23), true, 1000m, 65535m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtPCS" + (fu + start_idx).ToString(), new Point(664, 53 + row_height * (fu - 1)), new Size(55, 23), true, 1000m, 65535m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtmH2O" + (fu + start_idx).ToString(), new Point(722, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 10m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtmAria" + (fu + start_idx).ToString(), new Point(780, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 100m, 32767, tab_page, ro);
                textInput = new TextInput();
                tab_page.Controls.Add(textInput);
                this.SetupTI(textInput, "txtVGasDry" + (fu + start_idx).ToString(), new Point(838, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 100m, 32767, tab_page, ro);
                // Rho and the phase selector exist only on editable pages, so lookups of txtRho or
                // txtPhaseUser must allow for them being absent.
                if (!ro)
                {
                    textInput = new TextInput();
                    tab_page.Controls.Add(textInput);
                    this.SetupTI(textInput, "txtRho" + (fu + start_idx).ToString(), new Point(896, 53 + row_height * (fu - 1)), new Size(55, 23), true, 0m, 10000m, 32767, tab_page, ro);
                }
                if (!ro)
                {
                    UserCombo userCombo = new UserCombo();
                    tab_page.Controls.Add(userCombo);
                    this.SetupUserCombo(userCombo, "txtPhaseUser" + (fu + start_idx).ToString(), new Point(954, 53 + row_height * (fu - 1)), new Size(70, 22), tab_page, ro);
                }
            }
            tab_page.ResumeLayout(false);
            tab_page.Update();
        }

        /// <summary>
        /// Each call takes the next focus index and advances it, so call order sets the move order
        /// between inputs. ro disables only the text.
        /// </summary>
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
                ti.TextEnabled = false;
            }
            else
            {
                ti.TextEnabled = true;
            }

            ti.Font = new Font("Arial", 8);
            ++this._focus_index;
        }

        /// <summary>
        /// Shares the focus counter with SetupTI, so the combo follows the row's last input in the
        /// sequence.
        /// </summary>
        private void SetupUserCombo(UserCombo cmb, string Name, Point Location, Size Size, Control FocusBox, bool ro)
        {
            cmb.Name = Name;
            cmb.Location = Location;
            cmb.Size = Size;
            cmb.FocusIndex = this._focus_index;

            if (ro)
            {
                cmb.Enabled = false;
            }
            else
            {
                cmb.Enabled = true;
            }

            cmb.Font = new Font("Arial", 8);
            ++this._focus_index;
        }

        /// <summary>
        /// Walks the whole tree depth-first; only TextBox controls and their subclasses change, the
        /// control passed in keeps its font.
        /// </summary>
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

        /// <summary>
        /// Only labels that are direct children of the two fuel pages change; nested labels keep
        /// their font.
        /// </summary>
        private void SetFuelsLabels(Font f)
        {
            foreach (Control control in this.tabPageFixedFuels.Controls)
            {
                if (control is Label)
                {
                    control.Font = f;
                }
            }
            foreach (Control control in this.tabPageUserFuels.Controls)
            {
                if (control is Label)
                {
                    control.Font = f;
                }
            }
        }

        /// <summary>
        /// Steps of 100 between 100 and 3000, steps of 500 outside: 1240 -&gt; 1200, 3240 -&gt;
        /// 3000, 3300 -&gt; 3500, 40 -&gt; 0. Math.Round sends halves to even, so 1250 -&gt; 1200
        /// and 1350 -&gt; 1400. Text that is not a ushort is left as typed. The largest input,
        /// 65535, rounds to 65500, so the cast cannot overflow.
        /// </summary>
        private void txtDiluitorThres_Leave(object sender, EventArgs e)
        {
            ushort value = 0;
            ushort rounded = 0;
            if (ushort.TryParse(this.txtDiluitorThres.Text, out value))
            {
                if (value >= 100 && value <= 3000)
                {
                    rounded = (ushort)(Math.Round((double)value / 100.0, 0) * 100.0);
                }
                else
                {
                    rounded = (ushort)(Math.Round((double)value / 500.0, 0) * 500.0);
                }
                // Written back only when rounding changed the value.
                if (rounded != value)
                {
                    this.txtDiluitorThres.Text = rounded.ToString();
                }
            }
        }

        /// <summary>
        /// Runs only while connected and when the chosen code differs from the stored one. The
        /// stored language changes only after ReadCombustibiliLingua succeeds, so a failed read
        /// leaves language and fuels as they were while the combo keeps the new selection.
        /// </summary>
        private void cmbLingua_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this._chemist_comm.IsConnected)
            {
                Communication.LinguaDispositivo linguaDispositivo = (Communication.LinguaDispositivo)this.cmbLingua.SelectedItem;
                byte[] buffer_combustibili;
                if (linguaDispositivo.CodiceLingua != this._chemist_data._ConfigOperator.language && this._chemist_comm.ReadCombustibiliLingua(linguaDispositivo.CodiceLingua, out buffer_combustibili))
                {
                    this._chemist_data._ConfigOperator.language = linguaDispositivo.CodiceLingua;
                    // The buffer holds 16 CoefUNI10389 blocks back to back, block i at offset i *
                    // STRUCT_LEN_CoefUNI10389; a buffer shorter than 16 blocks makes BlockCopy
                    // throw.
                    for (int i = 0; i < 16; i++)
                    {
                        byte[] buffer_comb = new byte[ChemistStruct.STRUCT_LEN_CoefUNI10389];
                        Buffer.BlockCopy(buffer_combustibili, ChemistStruct.STRUCT_LEN_CoefUNI10389 * i, buffer_comb, 0, buffer_comb.Length);
                        CopyStruct<ChemistStruct.CoefUNI10389>.ByteToStruct(ref this._chemist_data._CoefUNI10389[i], buffer_comb);
                        // The CRC covers every byte of the block except the last two and replaces
                        // the crc16 read from the device.
                        byte[] buffer_crc = new byte[ChemistStruct.STRUCT_LEN_CoefUNI10389 - 2];
                        Buffer.BlockCopy(buffer_comb, 0, buffer_crc, 0, buffer_crc.Length);
                        ushort value = CRC.CalcCRC(buffer_crc, "anewznfbes");
                        this._chemist_data._CoefUNI10389[i].crc16 = value;
                    }
                    // Fields and combos are reloaded only after all 16 structs are replaced.
                    this.LoadDataFieldsCombustibili();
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

        /// <summary>
        /// Returns false when the read fails or yields no buffer; _calc_read[index] is set only
        /// after the whole buffer is parsed.
        /// </summary>
        private bool GetPlantCalculation(int index)
        {
            byte[] retAnalysis;
            if (this._chemist_comm.ReadPlantAnalysis((short)index, out retAnalysis))
            {
                if (retAnalysis != null)
                {
                    // Layout is one PLANT, then four pairs of ANALYSIS and CALCULATION in that
                    // order; reading the PLANT moves the reader to the first ANALYSIS. A short
                    // buffer leaves the missing structs zero-filled instead of failing.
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

        /// <summary>
        /// One entry for each of gases 1-4, plus NOx only when the fourth calculation's NOx is
        /// MEAS_OK. Empty when this plant's calculations have not been read.
        /// </summary>
        private List<GasAnalysis> BuildListGasAnalysis(int index)
        {
            List<GasAnalysis> list = new List<GasAnalysis>();
            if (!this._chemist_data._calc_read[index])
            {
                return list;
            }
            ChemistStruct.PLANT plant = this._chemist_data._plant[index];
            ChemistStruct.CALCULATION[] calcArray = new ChemistStruct.CALCULATION[4];
            calcArray[0] = this._chemist_data._calculation[0, index];
            calcArray[1] = this._chemist_data._calculation[1, index];
            calcArray[2] = this._chemist_data._calculation[2, index];
            calcArray[3] = this._chemist_data._calculation[3, index];
            ChemistStruct.ANALYSIS[] analysisArray = new ChemistStruct.ANALYSIS[4];
            analysisArray[0] = this._chemist_data._analysis[0, index];
            analysisArray[1] = this._chemist_data._analysis[1, index];
            analysisArray[2] = this._chemist_data._analysis[2, index];
            analysisArray[3] = this._chemist_data._analysis[3, index];
            decimal value;
            F24.F24STATE status;
            F24.F24TYPE type;
            bool alarm;
            int resol;
            GasAnalysis gasAnalysis = new GasAnalysis();
            // The type is decoded from the fourth analysis only and used for all four values; the
            // arrays keep the values still encoded, as stored in the structs.
            F24.F24ToDecimal(analysisArray[3].gas1, out value, out status, out type, out alarm, out resol);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                analysisArray[0].gas1,
                analysisArray[1].gas1,
                analysisArray[2].gas1,
                analysisArray[3].gas1
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                calcArray[0].gas1_ref0,
                calcArray[1].gas1_ref0,
                calcArray[2].gas1_ref0,
                calcArray[3].gas1_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                calcArray[0].gas1_refO2,
                calcArray[1].gas1_refO2,
                calcArray[2].gas1_refO2,
                calcArray[3].gas1_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(analysisArray[3].gas2, out value, out status, out type, out alarm, out resol);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                analysisArray[0].gas2,
                analysisArray[1].gas2,
                analysisArray[2].gas2,
                analysisArray[3].gas2
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                calcArray[0].gas2_ref0,
                calcArray[1].gas2_ref0,
                calcArray[2].gas2_ref0,
                calcArray[3].gas2_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                calcArray[0].gas2_refO2,
                calcArray[1].gas2_refO2,
                calcArray[2].gas2_refO2,
                calcArray[3].gas2_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(analysisArray[3].gas3, out value, out status, out type, out alarm, out resol);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                analysisArray[0].gas3,
                analysisArray[1].gas3,
                analysisArray[2].gas3,
                analysisArray[3].gas3
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                calcArray[0].gas3_ref0,
                calcArray[1].gas3_ref0,
                calcArray[2].gas3_ref0,
                calcArray[3].gas3_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                calcArray[0].gas3_refO2,
                calcArray[1].gas3_refO2,
                calcArray[2].gas3_refO2,
                calcArray[3].gas3_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(analysisArray[3].gas4, out value, out status, out type, out alarm, out resol);
            gasAnalysis.TYPE = type;
            gasAnalysis.gas = new int[]
            {
                analysisArray[0].gas4,
                analysisArray[1].gas4,
                analysisArray[2].gas4,
                analysisArray[3].gas4
            };
            gasAnalysis.gas_ref0 = new int[]
            {
                calcArray[0].gas4_ref0,
                calcArray[1].gas4_ref0,
                calcArray[2].gas4_ref0,
                calcArray[3].gas4_ref0
            };
            gasAnalysis.gas_refO2 = new int[]
            {
                calcArray[0].gas4_refO2,
                calcArray[1].gas4_refO2,
                calcArray[2].gas4_refO2,
                calcArray[3].gas4_refO2
            };
            list.Add(gasAnalysis);
            gasAnalysis = new GasAnalysis();
            F24.F24ToDecimal(calcArray[3].gasNOx, out value, out status, out type, out alarm, out resol);
            if (status == F24.F24STATE.MEAS_OK)
            {
                // TYPE is always TYPE_TrueNOx here; whether the decoded type was TrueNOx or
                // TrueNOx_LOW is kept in trueNOx.
                gasAnalysis.TYPE = F24.F24TYPE.TYPE_TrueNOx;
                gasAnalysis.gas = new int[]
                {
                    calcArray[0].gasNOx,
                    calcArray[1].gasNOx,
                    calcArray[2].gasNOx,
                    calcArray[3].gasNOx
                };
                gasAnalysis.gas_ref0 = new int[]
                {
                    calcArray[0].gasNOx_ref0,
                    calcArray[1].gasNOx_ref0,
                    calcArray[2].gasNOx_ref0,
                    calcArray[3].gasNOx_ref0
                };
                gasAnalysis.gas_refO2 = new int[]
                {
                    calcArray[0].gasNOx_refO2,
                    calcArray[1].gasNOx_refO2,
                    calcArray[2].gasNOx_refO2,
                    calcArray[3].gasNOx_refO2
                };
                gasAnalysis.trueNOx = (type == F24.F24TYPE.TYPE_TrueNOx || type == F24.F24TYPE.TYPE_TrueNOx_LOW);
                list.Add(gasAnalysis);
            }
            return list;
        }
    }
}
