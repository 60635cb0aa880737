/*
 * Draws a round status light that shows InactiveColor while idle and, while IsActive is true, is
 * animated by one of two WinForms timers chosen from Pattern. Pulse and Breathe run on
 * _animationTimer, whose ticks advance _animationProgress as an angle. Every other pattern runs on
 * _flashTimer, whose ticks flip _isFlashOn. Each tick only updates that state and calls
 * Invalidate. OnPaint then turns the state into an intensity from 0 to 1 with GetCurrentIntensity,
 * blends FlashOffColor toward ActiveColor by it, and adds glow and a task count. Setting IsActive
 * starts or stops the timers; setting Pattern alone only retunes intervals.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Brimevan.Rm.MobileHub.Service.Controls
{
    /// <summary>
    /// Visual LED-style activity indicator with flashing capability.
    /// Shows green when active (with optional flashing), gray when idle.
    /// Supports multiple patterns, smooth animations, and task count display.
    /// </summary>
    public class ActivityIndicator : Control
    {
        #region Fields

        /// <summary>
        /// Drives the on/off patterns; its Interval is rewritten by UpdateTimersForPattern and
        /// exposed directly as FlashInterval.
        /// </summary>
        private readonly System.Windows.Forms.Timer _flashTimer;
        /// <summary>
        /// Drives the smooth Pulse and Breathe patterns by advancing _animationProgress on each
        /// tick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _animationTimer;
        /// <summary>
        /// Current on/off half of a flash pattern; GetCurrentIntensity reads it as 1 or 0, and
        /// StopAnimation clears it.
        /// </summary>
        private bool _isFlashOn;
        private bool _isActive;
        private int _taskCount;
        /// <summary>
        /// Angle in radians that AnimationTimer_Tick keeps between 0 and about 2π;
        /// GetCurrentIntensity feeds it to Math.Sin.
        /// </summary>
        private float _animationProgress;
        /// <summary>
        /// Step counter from 0 to 5 for the Heartbeat pattern; it is reset to 0 on each start.
        /// </summary>
        private int _heartbeatPhase;
        private Color _activeColor = Color.LimeGreen;
        private Color _inactiveColor = Color.Gray;
        private Color _flashOffColor = Color.DarkGreen;
        private Color _borderColor = Color.FromArgb(100, Color.Black);
        private FlashPattern _flashPattern;
        private bool _showGlow = true;
        private bool _showTaskCount = true;
        private readonly ToolTip _toolTip;
        /// <summary>
        /// Reaches the tooltip only through the TooltipText setter; until that setter runs, no
        /// tooltip is attached to the control.
        /// </summary>
        private string _tooltipText = "Idle";
        /// <summary>
        /// Ratio of screen DPI to the 96 DPI baseline, read once in the constructor and used only
        /// for the default size.
        /// </summary>
        private float _dpiScale = 1.0f;

        #endregion

        #region Constructor

        /// <summary>
        /// Sets up double-buffered transparent painting, a DPI-scaled square size and two timers
        /// that are created stopped. UpdateTimersForPattern is not called here, so intervals change
        /// only when Pattern or FlashInterval is set.
        /// </summary>
        public ActivityIndicator()
        {
            // Enable double buffering and transparent background
            SetStyle(ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint |
                     ControlStyles.SupportsTransparentBackColor, true);

            // Get DPI scale
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) _dpiScale = g.DpiX / 96f;

            // Default size - scaled for DPI
            int size = (int)(24 * _dpiScale);
            // At 144 DPI _dpiScale is 1.5, so the default becomes 36 by 36 pixels; later DPI
            // changes are not picked up.
            Size = new Size(size, size);

            // Accepted only because SupportsTransparentBackColor was enabled above; without that
            // style WinForms rejects a transparent BackColor.
            BackColor = Color.Transparent;

            // Flash timer for blink pattern
            _flashTimer = new System.Windows.Forms.Timer
            {
                Interval = 500 // 500ms flash for smooth blink
            };
            _flashTimer.Tick += FlashTimer_Tick;

            // Animation timer for pulse/breathe patterns
            _animationTimer = new System.Windows.Forms.Timer
            {
                Interval = 30 // 33 FPS, smooth but not excessive
            };
            _animationTimer.Tick += AnimationTimer_Tick;

            // Tooltip
            _toolTip = new ToolTip
            {
                AutoPopDelay = 10000,
                InitialDelay = 300,
                ReshowDelay = 200,
                ShowAlways = true
            };
        }

        #endregion

        #region Designer Properties

        /// <summary>
        /// Color when activity is active.
        /// </summary>
        [Category("Appearance")]
        [Description("Color when activity is active")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color ActiveColor
        {
            get => _activeColor;
            // Each color setter repaints at once, so a change shows even while no timer is
            // running.
            set { _activeColor = value; Invalidate(); }
        }

        /// <summary>Resets ActiveColor to its default value.</summary>
        private void ResetActiveColor() => ActiveColor = Color.LimeGreen;

        /// <summary>Returns true when ActiveColor differs from the default.</summary>
        private bool ShouldSerializeActiveColor() => _activeColor != Color.LimeGreen;

        /// <summary>
        /// Color when activity is inactive.
        /// </summary>
        [Category("Appearance")]
        [Description("Color when activity is inactive")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color InactiveColor
        {
            get => _inactiveColor;
            set { _inactiveColor = value; Invalidate(); }
        }

        /// <summary>Resets InactiveColor to its default value.</summary>
        private void ResetInactiveColor() => InactiveColor = Color.Gray;

        /// <summary>Returns true when InactiveColor differs from the default.</summary>
        private bool ShouldSerializeInactiveColor() => _inactiveColor != Color.Gray;

        /// <summary>
        /// Color when flash is in "off" state.
        /// </summary>
        [Category("Appearance")]
        [Description("Color when flash is in 'off' state")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color FlashOffColor
        {
            get => _flashOffColor;
            set { _flashOffColor = value; Invalidate(); }
        }

        /// <summary>Resets FlashOffColor to its default value.</summary>
        private void ResetFlashOffColor() => FlashOffColor = Color.DarkGreen;

        /// <summary>Returns true when FlashOffColor differs from the default.</summary>
        private bool ShouldSerializeFlashOffColor() => _flashOffColor != Color.DarkGreen;

        /// <summary>
        /// Border color of the indicator.
        /// </summary>
        [Category("Appearance")]
        [Description("Border color of the indicator")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color BorderColor
        {
            get => _borderColor;
            set { _borderColor = value; Invalidate(); }
        }

        /// <summary>Resets BorderColor to its default value.</summary>
        private void ResetBorderColor() => BorderColor = Color.FromArgb(100, Color.Black);

        /// <summary>Returns true when BorderColor differs from the default.</summary>
        private bool ShouldSerializeBorderColor() => _borderColor != Color.FromArgb(100, Color.Black);

        /// <summary>
        /// Flash interval in milliseconds (for blink pattern).
        /// </summary>
        [Category("Behavior")]
        [Description("Flash interval in milliseconds (for Blink pattern)")]
        [DefaultValue(500)]
        public int FlashInterval
        {
            get => _flashTimer.Interval;
            // Writes straight to the timer, so a value below 1 is rejected by Timer with an
            // exception. Any later assignment of Blink, Rapid or Heartbeat to Pattern overwrites
            // the value set here.
            set => _flashTimer.Interval = value;
        }

        /// <summary>
        /// Flash pattern style.
        /// </summary>
        [Category("Behavior")]
        [Description("Flash pattern style")]
        [DefaultValue(FlashPattern.Blink)]
        public FlashPattern Pattern
        {
            get => _flashPattern;
            set
            {
                _flashPattern = value;
                // Only intervals are retuned here. Which timer runs is decided in StartAnimation,
                // so a new pattern gets its timer the next time IsActive is set to true.
                UpdateTimersForPattern();
                Invalidate();
            }
        }

        /// <summary>
        /// Indicates if activity is currently in progress.
        /// </summary>
        [Category("Behavior")]
        [Description("Indicates if activity is currently in progress")]
        [DefaultValue(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                // Setting true again while already active restarts the pattern from its first
                // step, because StartAnimation resets progress and phase.
                if (_isActive)
                {
                    StartAnimation();
                }
                else
                {
                    // StopAnimation stops both timers, so a timer started under an earlier pattern
                    // is halted too.
                    StopAnimation();
                }
                Invalidate();
            }
        }

        /// <summary>
        /// Number of active tasks.
        /// </summary>
        [Category("Behavior")]
        [Description("Number of active tasks")]
        [DefaultValue(0)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public int TaskCount
        {
            get => _taskCount;
            // OnPaint draws values above 99 as "99+" and hides the number when it is zero or
            // negative.
            set { _taskCount = value; Invalidate(); }
        }

        /// <summary>
        /// Show glow effect when active.
        /// </summary>
        [Category("Appearance")]
        [Description("Show glow effect when active")]
        [DefaultValue(true)]
        public bool ShowGlow
        {
            get => _showGlow;
            set { _showGlow = value; Invalidate(); }
        }

        /// <summary>
        /// Show task count inside indicator.
        /// </summary>
        [Category("Appearance")]
        [Description("Show task count inside indicator")]
        [DefaultValue(true)]
        public bool ShowTaskCount
        {
            get => _showTaskCount;
            set { _showTaskCount = value; Invalidate(); }
        }

        /// <summary>
        /// Tooltip text to display.
        /// </summary>
        [Category("Behavior")]
        [Description("Tooltip text to display")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public string TooltipText
        {
            get => _tooltipText;
            set
            {
                _tooltipText = value;
                // Registers the text with this control's own ToolTip instance, replacing any
                // earlier text.
                _toolTip.SetToolTip(this, value);
            }
        }

        #endregion

        #region Methods for Flash Pattern Variation

        /// <summary>
        /// Retunes only the timer the new pattern uses. Flash patterns set _flashTimer (Blink 500
        /// ms, Rapid 150 ms, Heartbeat 100 ms), and smooth patterns set _animationTimer (Pulse 30
        /// ms, Breathe 40 ms). Any other value leaves both intervals as they are.
        /// </summary>
        private void UpdateTimersForPattern()
        {
            switch (_flashPattern)
            {
                case FlashPattern.Blink:
                    _flashTimer.Interval = 500; // Slower, smoother blink
                    break;
                case FlashPattern.Rapid:
                    _flashTimer.Interval = 150;
                    break;
                case FlashPattern.Pulse:
                    _animationTimer.Interval = 30;
                    break;
                case FlashPattern.Breathe:
                    _animationTimer.Interval = 40; // Slower breathing
                    break;
                case FlashPattern.Heartbeat:
                    _flashTimer.Interval = 100;
                    break;
            }
        }

        private void StartAnimation()
        {
            _animationProgress = 0;
            _heartbeatPhase = 0;

            // Pulse and Breathe need many small steps for a smooth sine curve, so they use the
            // fast animation timer; every other pattern toggles on the flash timer.
            if (_flashPattern == FlashPattern.Pulse || _flashPattern == FlashPattern.Breathe)
            {
                _animationTimer.Start();
            }
            else
            {
                _flashTimer.Start();
            }
        }

        private void StopAnimation()
        {
            _flashTimer.Stop();
            _animationTimer.Stop();
            // Clearing the flag means a later start of a flash pattern begins from the off state.
            _isFlashOn = false;
            _animationProgress = 0;
        }

        private void FlashTimer_Tick(object? sender, EventArgs e)
        {
            if (_flashPattern == FlashPattern.Heartbeat)
            {
                // Starting from 0, the phase runs 1,2,3,4,5,0 and the light is on only at 2 and 0,
                // so it shows two beats one step apart, then three dark steps. At the 100 ms
                // Heartbeat interval the full cycle is 600 ms.
                _heartbeatPhase = (_heartbeatPhase + 1) % 6;
                _isFlashOn = (_heartbeatPhase == 0 || _heartbeatPhase == 2);
            }
            else
            {
                // Blink and Rapid simply alternate, so each half lasts one interval; Blink at 500
                // ms gives a one-second cycle.
                _isFlashOn = !_isFlashOn;
            }
            Invalidate();
        }

        private void AnimationTimer_Tick(object? sender, EventArgs e)
        {
            // Slower animation for Breathe pattern
            float increment = _flashPattern == FlashPattern.Breathe ? 0.03f : 0.08f;
            // Pulse adds 0.08 rad every 30 ms, about 79 ticks or roughly 2.4 s per turn. Breathe
            // adds 0.03 rad every 40 ms, about 210 ticks or roughly 8.4 s.
            _animationProgress += increment;
            // The angle is reset to 0 rather than reduced by 2π, dropping the small overshoot. The
            // sine is near 0 at both ends, so intensity stays nearly continuous across the wrap.
            if (_animationProgress > Math.PI * 2)
                _animationProgress = 0;
            Invalidate();
        }

        private float GetCurrentIntensity()
        {
            switch (_flashPattern)
            {
                case FlashPattern.Pulse:
                    // Maps sin from -1..1 onto 0..1: intensity is 0.5 at angle 0, 1 at π/2 and 0
                    // at 3π/2.
                    return (float)(Math.Sin(_animationProgress) + 1) / 2;

                // The angle only reaches 2π, so the halved angle spans 0 to π and the sine never
                // goes negative. Intensity therefore moves 0.5 → 1 → 0.5 and never fully dims to
                // FlashOffColor.
                case FlashPattern.Breathe:
                    // Slower, more subtle breathing effect
                    return (float)(Math.Sin(_animationProgress * 0.5) + 1) / 2;

                default:
                    // Flash patterns have no in-between level: the light is fully ActiveColor when
                    // on and fully FlashOffColor when off.
                    return _isFlashOn ? 1.0f : 0.0f;
            }
        }

        #endregion

        #region Paint

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Draw circle background
            var rect = new Rectangle(2, 2, Width - 4, Height - 4);

            // Determine color based on active state and pattern
            float intensity = _isActive ? GetCurrentIntensity() : 0f;
            Color currentColor;

            if (_isActive)
            {
                // Interpolate between flash-off color and active color
                currentColor = InterpolateColor(_flashOffColor, _activeColor, intensity);
            }
            else
            {
                // Idle shows InactiveColor as given, including any alpha, whereas blended active
                // colors are always opaque.
                currentColor = _inactiveColor;
            }

            // Draw glow effect when active
            if (_showGlow && _isActive && intensity > 0.3f)
            {
                // The glow covers the full control bounds, 2 pixels beyond the body on every side,
                // so it shows as a faint ring. Its alpha peaks at 50 when intensity is 1. The 0.3
                // cutoff hides it in Blink's off half, but Breathe never drops below 0.5, so its
                // glow is always present.
                int glowAlpha = (int)(50 * intensity);
                using (var glowBrush = new SolidBrush(Color.FromArgb(glowAlpha, _activeColor)))
                {
                    var glowRect = new Rectangle(0, 0, Width, Height);
                    e.Graphics.FillEllipse(glowBrush, glowRect);
                }
            }

            // Fill the circle
            using (var brush = new SolidBrush(currentColor))
            {
                // Painted after the glow, so the opaque active color hides the glow underneath and
                // only the outer margin stays tinted.
                e.Graphics.FillEllipse(brush, rect);
            }

            // Draw border
            using (var pen = new Pen(_borderColor, 1))
            {
                e.Graphics.DrawEllipse(pen, rect);
            }

            // Draw task count text if enabled and active with tasks
            if (_showTaskCount && _isActive && _taskCount > 0)
            {
                using (var font = new Font("Segoe UI", 8, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.White))
                {
                    // Counts above 99 are capped at "99+" so the text stays short. The text is
                    // centred by measuring it with the same font it is drawn in.
                    string text = _taskCount > 99 ? "99+" : _taskCount.ToString();
                    var textSize = e.Graphics.MeasureString(text, font);
                    float x = (Width - textSize.Width) / 2;
                    float y = (Height - textSize.Height) / 2;
                    e.Graphics.DrawString(text, font, brush, x, y);
                }
            }
        }

        /// <summary>
        /// Blends each channel linearly and truncates toward zero; the alpha of both inputs is
        /// ignored and the result is opaque. Example with the defaults DarkGreen (0,100,0) and
        /// LimeGreen (50,205,50) at 0.5: R 25, G 152 (152.5 truncated), B 25.
        /// </summary>
        private static Color InterpolateColor(Color from, Color to, float amount)
        {
            // Ensure amount is between 0 and 1
            amount = Math.Clamp(amount, 0f, 1f);

            int r = (int)(from.R + (to.R - from.R) * amount);
            int g = (int)(from.G + (to.G - from.G) * amount);
            int b = (int)(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(r, g, b);
        }

        #endregion

        #region Theme Support

        /// <summary>
        /// Apply dark theme colors.
        /// </summary>
        public void ApplyDarkTheme()
        {
            // Each property setter calls Invalidate, so the new palette shows even while the
            // indicator is idle.
            ActiveColor = Color.FromArgb(0, 200, 83);  // Green
            InactiveColor = Color.FromArgb(60, 60, 60);
            FlashOffColor = Color.FromArgb(0, 100, 40);
            BorderColor = Color.FromArgb(40, 40, 40);
        }

        /// <summary>
        /// Apply light theme colors.
        /// </summary>
        public void ApplyLightTheme()
        {
            ActiveColor = Color.FromArgb(34, 197, 94);  // Green
            InactiveColor = Color.FromArgb(200, 200, 200);
            FlashOffColor = Color.FromArgb(22, 163, 74);
            BorderColor = Color.FromArgb(180, 180, 180);
        }

        /// <summary>
        /// Apply warning theme colors.
        /// </summary>
        public void ApplyWarningTheme()
        {
            // The warning and error themes leave BorderColor unchanged, so the border from any
            // earlier theme remains.
            ActiveColor = Color.Orange;
            InactiveColor = Color.Gray;
            FlashOffColor = Color.DarkOrange;
        }

        /// <summary>
        /// Apply error theme colors.
        /// </summary>
        public void ApplyErrorTheme()
        {
            ActiveColor = Color.FromArgb(239, 68, 68);  // Red
            InactiveColor = Color.Gray;
            FlashOffColor = Color.FromArgb(185, 28, 28);
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each timer is stopped before it is released, ending its ticks; the ToolTip
                // belongs to this control and is released with it.
                _flashTimer.Stop();
                _flashTimer.Dispose();
                _animationTimer.Stop();
                _animationTimer.Dispose();
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
