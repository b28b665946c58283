/*
 * Draws a 4-by-3 grid control: a top row of eight coloured LED strips and two rows of four round
 * buttons. LED states come packed four bits per LED in Indications, and pressed buttons come as
 * single bits in Buttons. Setting either property repaints the control, marshalling onto the UI
 * thread when needed. A 250 ms timer flips a shared blink flag so that blinking and alternating
 * LED states animate. When IsVirtual is set, mouse clicks toggle buttons and report the new byte
 * through ButtonsChangedEvent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiriRio {
    [ClassName(@"Switchbox")]
    public class Switchbox : UserControl {
        /// <summary>
        /// Side in pixels of one grid cell; the control is 4 cells wide and 3 tall, so 160 by 120.
        /// </summary>
        private const int                   Grid        = 40;
        private Font                        _font       = new Font("Times New Roman", 15.0f);
        /// <summary>
        /// Centres the LED and button labels both ways inside their rectangles.
        /// </summary>
        private StringFormat                _stringFormat = new StringFormat() {
                                                                Alignment       = StringAlignment.Center,
                                                                LineAlignment   = StringAlignment.Center
                                                            };
        /// <summary>
        /// Raised only from a virtual click, never when Buttons is assigned directly, and carries
        /// the full button byte after the toggle.
        /// </summary>
        public event                Delegates.Generic<Switchbox, byte> ButtonsChangedEvent;
        /// <summary>
        /// Enables click toggling; when false the buttons only display what Buttons holds.
        /// </summary>
        public bool                 IsVirtual               { get; set; }    
        public int                  NodeId                  { get; set; }
        private bool                _blinkState             = false;
        /// <summary>
        /// Eight 4-bit LED codes; LED n reads bits 4n to 4n+3, so LED 0 is the low nibble and LED 7
        /// the high one.
        /// </summary>
        private int                 _indications            = 0;
        public int                  Indications             {
                                                                get {
                                                                    return _indications;
                                                                }
                                                                set {
                                                                    if (value != _indications) {
                                                                        _indications = value;
                                                                        RefreshSwitchbox();
                                                                    }
                                                                }
                                                            }
        /// <summary>
        /// Bit (row*4 + 3 - col) is set while that button is pressed; for example row 0 col 0 is
        /// bit 3 and row 1 col 3 is bit 4.
        /// </summary>
        private byte                _buttons                = 0;

        public byte                 Buttons                 {
                                                                get {
                                                                    return _buttons;
                                                                }
                                                                set {
                                                                    if (value != _buttons) {
                                                                        _buttons = value;
                                                                        RefreshSwitchbox();
                                                                    }
                                                                }
                                                            }
        
        public Switchbox() {
            AutoScaleDimensions         = new SizeF(6, 13);
            AutoScaleMode               = AutoScaleMode.Font;
            DoubleBuffered              = true;
            Paint                       += Switchbox_Paint;
            MouseClick                  += Switchbox_MouseClick;
            // Fixes the size at four cells by three before the first paint.
            Size                        = new Size(4*Grid, 3*Grid);

            // A Windows Forms timer ticks on the UI thread, so the handler can toggle the flag and
            // repaint without Invoke; a full on/off blink cycle takes 500 ms.
            var blinker                 = new Timer { Interval = 250 };

            blinker.Tick += (object o, EventArgs args) => {
                _blinkState = !_blinkState;
                Refresh();
            };

            blinker.Start();
        }
        private void Switchbox_Paint(object sender, PaintEventArgs e) {
            Graphics            graphics = e.Graphics;

            for (int led = 0; led < 8; led++) {
                DrawIndication(graphics, led);
            }

            // Button rows are drawn at grid rows 1 and 2 but indexed 0 and 1 in the bit layout,
            // hence row - 1.
            for (int row = 1; row < 3; row++) {
                for (int col = 0; col < 4; col++) {
                    DrawButton(graphics, row, col, ButtonState(row - 1, col));
                }
            }
        }

        /// <summary>
        /// Maps the click to a cell by integer division; for example x=90, y=50 gives col 2, row 1.
        /// </summary>
        private void Switchbox_MouseClick(object sender, MouseEventArgs e) {
            int         row = e.Y/Grid;
            int         col = e.X/Grid;

            // Clicks on the LED row (row 0) or below the grid are ignored.
            if (IsVirtual && (row > 0) && (row < 3)) {
                ButtonSet(row - 1, col, !ButtonState(row - 1, col));

                // The ButtonSet call above already repaints through the Buttons setter; this draws
                // the one button straight away on a fresh Graphics.
                DrawButton(this.CreateGraphics(), row, col, ButtonState(row - 1, col));

                // Rebuilds the byte from every button state using the same bit layout as
                // ButtonSet, so it matches Buttons.
                byte buttonValue = 0;

                for (row = 0; row < 2; row++) {
                    for (col = 0; col < 4; col++) {
                        if (ButtonState(row, col)) {
                            buttonValue |= (byte) (1 << (3 - col + row * 4));
                        }
                    }
                }
                if (ButtonsChangedEvent != null) {
                    ButtonsChangedEvent(this, buttonValue);
                }
            }
        }

        private void ButtonSet(int row, int col, bool value) {
            // Column 0 maps to the highest bit of its row's nibble: row 0 uses bits 3 down to 0,
            // row 1 bits 7 down to 4.
            int buttonId = (3 - col) + row*4;

            if (value) {
                Buttons |= (byte) (1 << buttonId);
            }
            else {
                // Going through the Buttons setter means a change also triggers RefreshSwitchbox.
                Buttons &= (byte) ~(1 << buttonId);
            }
        }

        private bool ButtonState(int row, int col) {
            int     buttonId = 0;

            buttonId |= row*4 + (3 - col);      // 0-3;  4-7
            return (Buttons & (1 << buttonId)) != 0;
        }

        private void DrawIndication(Graphics graphics, int led) {
            Brush               brush;

            // Shifts this LED's nibble to the bottom and masks it; blinking states pick between
            // two brushes using _blinkState, which the timer flips.
            switch ((LedStates) ((Indications >> (led*4)) & 0xf)) {
                case LedStates.LedOff :
                    brush = LorvatixBrushes.DarkGrey;
                    break;
                case LedStates.LedRed :
                    brush = LorvatixBrushes.Red;
                    break;
                case LedStates.LedGreen :
                    brush = LorvatixBrushes.Green;
                    break;
                case LedStates.LedYellow :
                    brush = LorvatixBrushes.Yellow;
                    break;
                case LedStates.LedRedBlink :
                    brush = _blinkState ? LorvatixBrushes.Red : LorvatixBrushes.DarkGrey;
                    break;
                case LedStates.LedYellowBlink :
                    brush = _blinkState ? LorvatixBrushes.Yellow : LorvatixBrushes.DarkGrey;
                    break;
                case LedStates.LedGreenBlink :
                    brush = _blinkState ? LorvatixBrushes.Green : LorvatixBrushes.DarkGrey;
                    break;
                case LedStates.LedRedGreen :
                    brush = _blinkState ? LorvatixBrushes.Red : LorvatixBrushes.Green;
                    break;
                case LedStates.LedGreenYellow :
                    brush = _blinkState ? LorvatixBrushes.Green : LorvatixBrushes.Yellow;
                    break;
                case LedStates.LedYellowRed :
                    brush = _blinkState ? LorvatixBrushes.Yellow : LorvatixBrushes.Red;
                    break;
                case LedStates.LedRedBlinkInverted :
                    brush = _blinkState ? LorvatixBrushes.DarkGrey : LorvatixBrushes.Red;
                    break;
                case LedStates.LedGreenBlinkInverted :
                    brush = _blinkState ? LorvatixBrushes.DarkGrey : LorvatixBrushes.Green;
                    break;
                case LedStates.LedYellowBlinkInverted :
                    brush = _blinkState ? LorvatixBrushes.DarkGrey : LorvatixBrushes.Yellow;
                    break;
                // Any nibble value that none of the cases names paints the LED black.
                default :
                    brush   = LorvatixBrushes.Black;
                    break;
            }

            // Each LED gets a 20-pixel slot, using half the grid; even LEDs start 2 px in and odd
            // ones 1 px in, so LED 0 covers x=2..18 and LED 1 covers x=21..37.
            Rectangle       rect = (led & 1) == 0 ?
                                    new Rectangle(2 + led*Grid/2, 2, 17, 36) :
                                    new Rectangle(1 + led*Grid/2, 2, 17, 36);

            graphics.FillRectangle(brush, rect);
            // Labels are 1-based, so LED 0 shows "1".
            graphics.DrawString((led + 1).ToString(), _font, LorvatixBrushes.Black, rect, _stringFormat);
        }

        /// <summary>
        /// Draws inside a 36-pixel square inset 2 px from the cell; pressed buttons are filled dark
        /// blue, released ones white with a black outline.
        /// </summary>
        private void DrawButton(Graphics graphics, int row, int col, bool state) {
            int         x = col*Grid;
            int         y = row*Grid;
            Rectangle   rect = new Rectangle(x + 2, y + 2, 36, 36);

            if (state) {
                graphics.FillEllipse(LorvatixBrushes.DarkBlue, rect);
            }
            else {
                graphics.FillEllipse(LorvatixBrushes.White, rect);
                graphics.DrawEllipse(LorvatixPens.Black, rect);
            }

            // Label numbering runs left to right from 1, so grid row 1 col 0 shows 1 and row 2 col
            // 3 shows 8; label 1 therefore corresponds to bit 3.
            int             id = (row - 1)*4 + col + 1;

            graphics.DrawString(id.ToString(), _font, LorvatixBrushes.Black, rect, _stringFormat);
        }

        /// <summary>
        /// Lets the property setters be called from a non-UI thread: Invoke reruns this method
        /// synchronously on the control's thread, where Refresh can run.
        /// </summary>
        private void RefreshSwitchbox() {
            if (InvokeRequired) {
                Invoke(new Delegates.Empty(RefreshSwitchbox));
            }
            else {
                Refresh();
            }
        }
    }
}
