/*
 * Runs the program's only window through three views: entering the check code, showing scan
 * progress, and showing the final state. Starting with a complete code sends a start request on a
 * background thread; a returned session launches the scan on a second thread, which writes a
 * report file in test mode or sends the report on a third thread. Worker threads touch form state
 * only through Ui, which queues actions onto the UI thread with BeginInvoke and drops them once
 * closing has begun. After a successful send, a polling thread answers the checker's file queries
 * until the check ends, twenty minutes pass or the window closes. All drawing is custom: a 40 ms
 * timer invalidates only the animated regions, and OnPaint dispatches to one painter per view,
 * which also records the hit areas the mouse handlers test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WarpSentinel.App;
using WarpSentinel.Core;
using WarpSentinel.Scan;
using WarpSentinel.Win;

namespace WarpSentinel.Ui
{
    // Jedyne okno programu: wpisanie kodu, skan i wynik.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Selects what OnPaint, OnTick and the input handlers act on; SendReport can return from
        /// End to Scan on a retry, and from Scan to Code when the server rejects the session.
        /// </summary>
        private enum View { Code, Scan, End }

        // Stałe rozmiaru (przy DPI 96; form skaluje je przez S). 520×608.
        private const float W = 520f, H = 608f, Pad = 36f;

        private const string Info = "Sprawdza mody i klienty Minecrafta oraz programy na komputerze; sprawdzający może też wyszukać pliki. Wynik widzi tylko zespół SelviTia.";
        /// <summary>
        /// Replaces the info paragraph whenever a scan result already exists, which happens when
        /// the code view is reopened to resend the same report.
        /// </summary>
        private const string ResendInfo = "Kod wygasł albo sprawdzający dał nowy kod. Wpisz nowy kod – wyślę ten sam wynik (skan się nie powtórzy).";

        /// <summary>
        /// Seconds since the form was built; every animation timestamp (typedAt, stepAt, endAt,
        /// shakeAt, closeAt, retryAt) is measured on this clock.
        /// </summary>
        private double T => clock.Elapsed.TotalSeconds;
        private readonly Stopwatch clock = Stopwatch.StartNew();

        private readonly Options opt;
        private readonly ScanContext ctx;
        private readonly float S;                  // współczynnik DPI
        /// <summary>
        /// Created once by F in pixel units already multiplied by S, and all disposed in Dispose.
        /// </summary>
        private readonly Font fBody, fSmall, fSmall14, fSemi16, fSemi14, fTitle, fTitle22, fTitle26, fSub16, fMono, fMonoSmall, fSemi13;
        /// <summary>
        /// A WinForms timer, so OnTick always runs on the UI thread; 40 ms gives about 25 frames
        /// per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 40 };
        private readonly ToolTip tip = new ToolTip();

        private View view = View.Code;
        /// <summary>
        /// Volatile because the search thread and Ui read it from worker threads to stop work once
        /// the window starts closing.
        /// </summary>
        private volatile bool closing;

        // --- kod ---
        private readonly char[] cells = new char[CheckCode.Length];
        /// <summary>
        /// Time each cell was filled, driving the fade-in and rise of its character; -10 means long
        /// ago, so no animation plays.
        /// </summary>
        private readonly double[] typedAt = new double[CheckCode.Length];
        /// <summary>
        /// Number of filled cells from 0 to the code length; it is also the index of the cursor
        /// cell.
        /// </summary>
        private int typed;
        /// <summary>
        /// True while the start request is in flight; typing, pasting, the Enter key and a second
        /// start are all ignored until it clears.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Card set by events; ShownCard can still show NoAdmin while this is None, and cardExtra
        /// holds the server's error text for the Server card.
        /// </summary>
        private Card card = Card.None;
        private string cardExtra = "";
        /// <summary>
        /// Start of the bad-code shake; the -10 initial value keeps it idle.
        /// </summary>
        private double shakeAt = -10;
        /// <summary>
        /// Hit areas recorded during painting; Hit ignores any that still have zero width because
        /// their element has not been drawn yet.
        /// </summary>
        private RectangleF linkRect, startRect, cardRect, cardButtonRect, hashRect, pasteRect;
        /// <summary>
        /// Name of the hovered element as set in OnMouseMove; a change of name triggers a full
        /// repaint.
        /// </summary>
        private string hover = "";

        // --- skan ---
        private const int Steps = 12;
        /// <summary>
        /// Per-step state: 0 waiting, 1 running, 2 done, 3 partial, 4 skipped, 5 error; the value
        /// also indexes StateText.
        /// </summary>
        private readonly int[] stepState = new int[Steps];
        /// <summary>
        /// Time each step finished, used for the tick animation and for how long OnTick keeps
        /// repainting that row.
        /// </summary>
        private readonly double[] stepAt = new double[Steps];
        /// <summary>
        /// Highest finished step index plus one, so a step that finishes out of order can never
        /// move the count back.
        /// </summary>
        private int stepsDone;
        /// <summary>
        /// Fraction of the bar actually drawn; OnTick eases it toward the target each tick instead
        /// of jumping.
        /// </summary>
        private double barShown;
        private double scanStartedAt;
        private string footer = "Nie zamykaj okna – to potrwa minutę lub dwie";
        /// <summary>
        /// Indexed by stepState, so the order must match the numbering used in ScanThread.
        /// </summary>
        private static readonly string[] StateText = { "", "sprawdzam…", "sprawdzono", "sprawdzono częściowo", "pominięto", "pominięto (błąd)" };

        // --- koniec ---
        private enum EndKind { Sent, Test, Failed }
        private EndKind endKind;
        private double endAt;
        private string endSub = "", endText = "";
        private int searchState;          // 0 czekam, 1 szukam, 2 sprawdzenie zakończone, 3 wyszukiwanie zakończone
        /// <summary>
        /// Shown as "query n of max"; the search loop replaces the max from the server's reply.
        /// </summary>
        private int searchN, searchMax = 20;
        /// <summary>
        /// Scheduled close on the T clock; -1 means none, and OnTick closes the window once it is
        /// reached.
        /// </summary>
        private double closeAt = -1;
        private double retryAt = -1;      // ponowne wysłanie po niepowodzeniu
        private bool retryAllowed;        // wolno ponowić wysyłanie (jest sesja i wynik)
        /// <summary>
        /// Totals for the test-mode status card, filled by ShowTestEnd.
        /// </summary>
        private int hitCheat, hitSusp, deepCount;
        private string reportPath = "";
        private RectangleF actionRect, closeRect;
        /// <summary>
        /// Set when a start succeeds; together with result it is what RetrySend and the resend path
        /// need.
        /// </summary>
        private ScanSession session;
        /// <summary>
        /// Set by the scan thread and kept after a failed or rejected send so the report can be
        /// sent again without rescanning.
        /// </summary>
        private ScanResult result;
        private Privacy privacy;
        /// <summary>
        /// One hasher is shared by the scanner, the test-mode search and the query loop.
        /// </summary>
        private readonly FileHasher hasher = new FileHasher();

        internal MainForm(Options o, ScanContext ctx)
        {
            opt = o;
            this.ctx = ctx;
            float dpi = 96;
            // Reads the horizontal DPI of the desktop; dividing by 96 gives the scale, e.g. 1.5 at
            // 144 DPI.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
            float f = dpi / 96f;
            // Nie dopuść, by okno było wyższe niż obszar roboczy ekranu (bezpiecznik przy ekranie niskim + skalowaniu).
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Caps the scale so the window fits the work area, with a floor of 0.75: at 144 DPI on
            // a 690 px high work area, (690-50)/640 = 1.0 replaces 1.5, while a 1030 px area gives
            // 1.53 and keeps 1.5.
            f = Math.Min(f, Math.Max(0.75f, (wa.Height - 50f) / 640f));
            S = f;

            Text = "Warp Sentinel";
            FormBorderStyle = FormBorderStyle.FixedSingle;   // bez zmiany rozmiaru
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Scaling is done by hand through S, so automatic form scaling is switched off.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            ClientSize = new Size((int)Math.Round(W * S), (int)Math.Round(H * S));
            KeyPreview = true;
            // With user painting and double buffering, OnPaint draws everything in one off-screen
            // pass, and the timer's partial invalidations redraw only their regions.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Takes the icon from the program's own file; any failure leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(SelfFile.Path); } catch { }

            // Sizes are 96-DPI pixels; F multiplies them by S.
            fBody = F("Segoe UI", 15); fSmall = F("Segoe UI", 13); fSmall14 = F("Segoe UI", 14); fSemi13 = F("Segoe UI Semibold", 13);
            fSemi14 = F("Segoe UI Semibold", 14); fSemi16 = F("Segoe UI Semibold", 16); fSub16 = F("Segoe UI", 16);
            fTitle = F("Segoe UI Semibold", 24); fTitle22 = F("Segoe UI Semibold", 22); fTitle26 = F("Segoe UI Semibold", 26);
            fMono = F("Consolas", 28, FontStyle.Bold); fMonoSmall = F("Consolas", 12);

            timer.Tick += (_, __) => OnTick();
            timer.Start();

            // Test mode skips the code view and starts the scan with a null session as soon as the
            // window is first shown.
            if (opt.Offline)
            {
                Shown += (_, __) => StartScan(null);
            }
            else
            {
                // A code passed in options is prefilled only when it normalizes to a valid code;
                // the user still has to start the check, and typedAt of -10 skips the fade-in.
                string cd = CheckCode.Normalize(opt.Code);
                if (CheckCode.IsValid(cd))
                {
                    for (int i = 0; i < CheckCode.Length; i++) { cells[i] = cd[i]; typedAt[i] = -10; }
                    typed = CheckCode.Length;
                }
            }
        }

        // --- skala ---
        private Font F(string family, float px, FontStyle style = FontStyle.Regular) => new Font(family, px * S, style, GraphicsUnit.Pixel);
        /// <summary>
        /// Scales a rectangle given in 96-DPI units by S.
        /// </summary>
        private RectangleF D(float x, float y, float w, float h) => new RectangleF(x * S, y * S, w * S, h * S);
        private float X(float v) => v * S;

        // Wywołanie z wątku roboczego; po zamknięciu okna lub zniszczeniu uchwytu nic nie robi.
        private void Ui(Action a)
        {
            // Once closing is set, worker callbacks are dropped instead of touching a form that is
            // going away.
            if (closing) return;
            // BeginInvoke queues the action without waiting, so worker threads never block on the
            // UI thread; an exception from a handle destroyed between the check and the call is
            // swallowed.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Ciemny pasek tytułu i kolory ramki przez DWM; błędy są pomijane.
            try
            {
                int on = 1;
                // Each attribute value is passed by reference as a 4-byte int; the colors are
                // converted first by Theme.ColorRef.
                Native.DwmSetWindowAttribute(Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4);
                int captionColor = Theme.ColorRef(Theme.TitleBar), textColor = Theme.ColorRef(Theme.Muted), borderColor = Theme.ColorRef(Theme.Line);
                Native.DwmSetWindowAttribute(Handle, Native.DWMWA_CAPTION_COLOR, ref captionColor, 4);
                Native.DwmSetWindowAttribute(Handle, Native.DWMWA_TEXT_COLOR, ref textColor, 4);
                Native.DwmSetWindowAttribute(Handle, Native.DWMWA_BORDER_COLOR, ref borderColor, 4);
            }
            catch { }
        }

        /// <summary>
        /// Asks for confirmation only when the user closes during a scan; closes caused by code set
        /// closing first and skip the prompt.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Ostrzeżenie przy zamknięciu tylko w czasie skanu.
            if (view == View.Scan && e.CloseReason == CloseReason.UserClosing && !closing)
            {
                // No is the default button, so pressing Enter in the dialog does not abort a
                // running scan.
                if (MessageBox.Show(this, "Przerwać sprawdzanie? Wynik nie trafi do sprawdzającego.",
                    "Warp Sentinel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            // From this point Ui ignores worker callbacks and the search loop stops at its next
            // check; the timer stops so no scheduled close or retry fires.
            closing = true;
            timer.Stop();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Invalidates only the regions that animate in the current view and fires the scheduled
        /// close and retry; nothing is invalidated while the window is minimized.
        /// </summary>
        private void OnTick()
        {
            if (WindowState == FormWindowState.Minimized) return;
            double t = T;
            switch (view)
            {
                case View.Code:
                    // The inflated area covers the pulsing halo that PaintCode draws up to 4 units
                    // outside the cursor cell.
                    if (!busy && typed < CheckCode.Length) Inv(Draw.Inflate(CellRect(typed), 6));   // ramka pulsuje
                    // Cells filled in the last 0.35 s keep repainting so their 0.25 s fade-in can
                    // complete.
                    for (int i = 0; i < CheckCode.Length; i++) if (t - typedAt[i] < 0.35) Inv(Draw.Inflate(CellRect(i), 2));
                    // The shake in PaintCard lasts 0.55 s; repainting until 0.7 s leaves frames to
                    // draw the card back at rest.
                    if (t - shakeAt < 0.7) Inv(Draw.Inflate(cardRect, 10));
                    break;

                case View.Scan:
                    // Target fraction slightly ahead of the finished share to show the running
                    // step: with 4 of 12 done it is (4+0.35)/12 ≈ 0.36, and 1 once every step is
                    // done.
                    double want = stepsDone >= Steps ? 1 : (stepsDone + 0.35) / Steps;
                    // Each 40 ms tick closes 12% of the remaining gap, so the bar glides rather
                    // than jumps.
                    barShown += (want - barShown) * 0.12;
                    // Covers the bar and its shine, then the row with the part counter and elapsed
                    // time.
                    Inv(D(34, 70, 452, 12));
                    Inv(D(Pad, 84, 448, 18));
                    // Rows that are running (pulsing dot) or finished within 0.45 s (growing tick)
                    // need repainting.
                    for (int i = 0; i < Steps; i++)
                        if (stepState[i] == 1 || t - stepAt[i] < 0.45)
                            Inv(D(44, RowY(i), 30, 32));
                    break;

                case View.End:
                    // During the first 1.4 s the badge, title, subtitle and text animate in, so
                    // the whole upper block repaints; afterwards only the pulsing badge.
                    if (t - endAt < 1.4) Inv(D(0, 30, W, 280));
                    else Inv(D(190, 30, 140, 130));   // odznaka falująca
                    // Spinner area of the status card while a query runs or a retry is pending.
                    if (searchState == 1 || retryAt > 0) Inv(D(42, 290, 30, 50));
                    // Countdown text of the status card, which changes every second.
                    if (closeAt > 0 || retryAt > 0) Inv(D(260, 290, 224, 50));
                    // The time is reset to -1 before acting so the close or retry runs only once.
                    if (closeAt > 0 && t >= closeAt) { closeAt = -1; Close(); }
                    if (retryAt > 0 && t >= retryAt) { retryAt = -1; RetrySend(); }
                    break;
            }
        }

        private void Inv(RectangleF r) => Invalidate(Rectangle.Round(r));

        // ----------------------------------------------------------------- wejście z klawiatury

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // These keys do not arrive as typed characters, so they are handled here; returning
            // true stops any further handling.
            if (view == View.Code && !busy)
            {
                // Ctrl+V i Shift+Insert wklejają; Backspace, Delete, Escape i Enter obsługujemy tutaj.
                if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert)) { Paste(); return true; }
                if (keyData == Keys.Back) { Backspace(); return true; }
                if (keyData == Keys.Delete || keyData == Keys.Escape) { ClearCode(); return true; }
                if (keyData == Keys.Enter) { StartWithCode(); return true; }   // nigdy nie startuj z niepełnym kodem
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (view != View.Code || busy) return;
            // Letters are upper-cased before the allowed-character check; every key is marked
            // handled, so rejected characters are simply swallowed.
            char ch = char.ToUpperInvariant(e.KeyChar);
            if (CheckCode.IsChar(ch)) TypeChar(ch);
            e.Handled = true;
        }

        private void TypeChar(char ch)
        {
            // Characters beyond a full code are ignored.
            if (typed >= CheckCode.Length) return;
            // Typing dismisses the code-related error cards; NoNet and Resend stay, so a pending
            // NoNet retry and the resend state survive.
            if (card == Card.BadCode || card == Card.Expired || card == Card.TooMany || card == Card.Server || card == Card.Limit) card = Card.None;
            cells[typed] = ch; typedAt[typed] = T; typed++;
            Invalidate();
        }

        private void Backspace()
        {
            if (typed == 0) return;
            // Clears the last filled cell, which also moves the cursor back onto it.
            typed--; cells[typed] = '\0';
            Invalidate();
        }

        private void ClearCode()
        {
            for (int i = 0; i < CheckCode.Length; i++) cells[i] = '\0';
            typed = 0;
            Invalidate();
        }

        private void Paste()
        {
            string text = "";
            try { text = Clipboard.GetText(); } catch { }
            // A null from Extract means no full code was found in the clipboard text.
            string ok = CheckCode.Extract(text);

            if (ok == null)
            {
                // Bez pełnego kodu: poprawny początek (krótszy niż 6 znaków) zostaje wpisany, a w innym razie podpowiedź.
                string c = CheckCode.Normalize(text);
                // A partial code is accepted only if the normalized text is non-empty, shorter
                // than a full code and made only of allowed characters; three valid characters
                // fill the first three cells.
                bool partial = c.Length > 0 && c.Length < CheckCode.Length;
                foreach (char ch in c) partial &= CheckCode.IsChar(ch);
                if (!partial)
                {
                    // The tip sits just below the paste button once it has been painted, otherwise
                    // at the mouse position.
                    Point pt = pasteRect.Width > 0 ? Point.Round(new PointF(pasteRect.X, pasteRect.Bottom + X(6))) : PointToClient(Cursor.Position);
                    tip.Show("W schowku nie ma kodu – skopiuj 6 znaków od sprawdzającego z Discorda", this, pt.X, pt.Y, 3000);
                    return;
                }
                ok = c;
            }

            // A paste replaces the current entry rather than appending, and TypeChar stops at the
            // code length.
            ClearCode();
            foreach (char ch in ok) TypeChar(ch);
        }

        // ----------------------------------------------------------------- mysz

        private bool Hit(RectangleF r, Point p) => r.Width > 0 && r.Contains(p);

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = "";
            if (view == View.Code)
            {
                // Start counts as hoverable only when the code is complete and no request is
                // running, so the hand cursor appears only when a click would act.
                if (Hit(startRect, e.Location) && typed == CheckCode.Length && !busy) h = "start";
                else if (Hit(pasteRect, e.Location) && !busy) h = "paste";
                else if (Hit(cardButtonRect, e.Location)) h = "card";
                else if (Hit(linkRect, e.Location)) h = "link";
                else if (Hit(hashRect, e.Location)) h = "hash";
            }
            else if (view == View.End)
            {
                if (Hit(actionRect, e.Location)) h = "action";
                else if (Hit(closeRect, e.Location)) h = "close";
            }
            Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default;
            // Repaint and tooltip change only when the hovered element changes, not on every mouse
            // move.
            if (h != hover)
            {
                hover = h;
                Invalidate();
                // The digest is grouped by GroupSha so it fits in the tooltip.
                if (h == "hash") tip.Show("Skrót SHA-256 programu (kliknij, aby skopiować):\n" + GroupSha(SelfFile.Sha256), this, e.X + 12, e.Y + 18, 6000);
                else tip.Hide(this);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A right click on the code cells pastes, like Ctrl+V.
            if (e.Button == MouseButtons.Right && view == View.Code && !busy && Hit(CellsRect(), e.Location))
            { Paste(); return; }
            if (e.Button != MouseButtons.Left) return;
            if (view == View.Code)
            {
                // StartWithCode itself ignores clicks while busy or while the code is incomplete.
                if (Hit(startRect, e.Location)) StartWithCode();
                else if (Hit(pasteRect, e.Location) && !busy) Paste();
                else if (Hit(cardButtonRect, e.Location)) CardAction();
                else if (Hit(linkRect, e.Location)) OpenUrl("https://selvitia.example/privacy");
                else if (Hit(hashRect, e.Location))
                {
                    // Copies the full digest rather than the shortened form shown in the pill.
                    try { Clipboard.SetText(SelfFile.Sha256); tip.Show("Skopiowano skrót SHA-256", this, e.X + 12, e.Y + 18, 2000); } catch { }
                }
            }
            else if (view == View.End)
            {
                if (Hit(actionRect, e.Location)) EndAction();
                else if (Hit(closeRect, e.Location)) Close();
            }
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the address with the default handler; errors are
            // ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }).Dispose(); } catch { }
        }

        /// <summary>
        /// Upper-cases the digest and groups it in fours with four groups per line, so a
        /// 64-character digest becomes 4 lines of 4 groups; null gives an empty string.
        /// </summary>
        private static string GroupSha(string sha)
        {
            var b = new StringBuilder();
            string s = (sha ?? "").ToUpperInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                // A newline takes the place of the space at each 16-character boundary.
                if (i > 0 && i % 16 == 0) b.Append('\n');
                else if (i > 0 && i % 4 == 0) b.Append(' ');
                b.Append(s[i]);
            }
            return b.ToString();
        }

        // ----------------------------------------------------------------- stany

        // Komunikat do pokazania; bez innej karty brak uprawnień administratora daje ostrzeżenie.
        private Card ShownCard
        {
            get
            {
                // An explicitly set card always wins, including Resend, which draws nothing but
                // keeps NoAdmin hidden.
                if (card != Card.None) return card;
                // Without a set card, the admin warning appears only outside test mode and before
                // any scan result exists.
                if (!ctx.IsAdmin && !opt.Offline && result == null) return Card.NoAdmin;
                return Card.None;
            }
        }

        /// <summary>
        /// Acts for the cards that have a button: BadCode and Expired clear the entry, NoAdmin
        /// tries an elevated relaunch.
        /// </summary>
        private void CardAction()
        {
            switch (ShownCard)
            {
                case Card.BadCode: case Card.Expired:
                    card = Card.None; ClearCode(); break;
                case Card.NoAdmin:
                    {
                        // When Relaunch reports success this window closes; closing is set first
                        // so no prompt appears and worker callbacks are dropped.
                        if (Elevation.Relaunch(opt, ctx)) { closing = true; Close(); }
                        break;
                    }
            }
        }

        // ----------------------------------------------------------------- start

        private void ShowCard(Card c, string extra = "")
        {
            card = c; cardExtra = extra;
            // Only a bad code starts the shake animation.
            if (c == Card.BadCode) shakeAt = T;
            Invalidate();
        }

        private void StartWithCode()
        {
            if (busy || typed < CheckCode.Length) return;
            // The code is copied to a string before the thread starts, so later edits cannot
            // change the request.
            string code = new string(cells);
            busy = true;
            // A Resend card is kept so the resend state continues; other cards are cleared for the
            // new attempt.
            if (card != Card.Resend) card = Card.None;
            Invalidate();

            new Thread(delegate ()
            {
                // Both calls run on the worker thread; a non-null session from SessionOf is the
                // only success path.
                ApiResult r = Api.Start(code);
                ScanSession s = Api.SessionOf(code, r);
                Ui(delegate ()
                {
                    busy = false;
                    if (s != null)
                    {
                        session = s;
                        // When a result already exists the scan is not repeated: the new session
                        // receives the existing report.
                        if (result != null) { card = Card.None; SendReport(); return; }
                        StartScan(s);
                        return;
                    }
                    switch (r.Status)
                    {
                        // Status 0 shows NoNet and arms a one-shot 5 s retry, which starts again
                        // only if the NoNet card is still up and the code view is still shown.
                        case 0:
                            ShowCard(Card.NoNet);
                            var retry = new System.Windows.Forms.Timer { Interval = 5000 };
                            retry.Tick += (_, __) =>
                            {
                                // Disposing the timer inside its own Tick stops it, so it fires
                                // only once.
                                retry.Dispose();
                                if (card == Card.NoNet && view == View.Code) StartWithCode();
                            };
                            retry.Start();
                            break;
                        // 404 means a bad code, 410 expired, 409 the report limit, 429 too many
                        // attempts; any other status shows the server card with the error text.
                        case 404: ShowCard(Card.BadCode); break;
                        case 410: ShowCard(Card.Expired); break;
                        case 409: ShowCard(Card.Limit); break;
                        case 429: ShowCard(Card.TooMany); break;
                        default: ShowCard(Card.Server, Api.ErrorText(r)); break;
                    }
                });
            })
            { IsBackground = true, Name = "start" }.Start();
        }

        /// <summary>
        /// A null session means test mode. All step state is reset before the scan thread starts,
        /// so a repeated scan begins from an empty list.
        /// </summary>
        private void StartScan(ScanSession s)
        {
            view = View.Scan;
            scanStartedAt = T;
            stepsDone = 0; barShown = 0;
            for (int i = 0; i < Steps; i++) { stepState[i] = 0; stepAt[i] = -10; }
            footer = "Nie zamykaj okna – to potrwa minutę lub dwie";
            Invalidate();
            // Below-normal priority keeps the window responsive while the scan uses the CPU.
            new Thread(() => ScanThread(s)) { IsBackground = true, Name = "scan", Priority = ThreadPriority.BelowNormal }.Start();
        }

        private void ScanThread(ScanSession s)
        {
            SignatureSet sig;
            try
            {
                // Test mode loads signatures from the path in options; otherwise they come from
                // the JSON the session carries.
                sig = s == null ? TestMode.LoadSignatures(opt.Signatures) : SignatureSet.FromJson(s.Signatures);
            }
            catch (Exception ex)
            {
                // Any load failure ends on the failure screen without a retry button.
                Ui(() => Fail("Nie udało się wczytać sygnatur: " + ex.Message, false));
                return;
            }

            // Stored in a field because the query loop later passes the same instance to file
            // searches.
            privacy = new Privacy(ctx.LocalAppData, ctx.AppData, ctx.Profile, ctx.UserName);
            var sc = new Scanner(ctx, sig, privacy, hasher, SelfFile.Sha256);
            // Scanner callbacks arrive on the scan thread, so each state change is applied through
            // Ui, and only that step's row is repainted.
            sc.StepStarted = (i) => Ui(() => { stepState[i] = 1; Invalidate(Rectangle.Round(D(Pad, RowY(i), 448, 32))); });
            sc.StepFinished = (i, state, secs) => Ui(() =>
            {
                // "partial" becomes 3, "skipped" 4, "error" 5, and any other string counts as done
                // (2).
                stepState[i] = state == "partial" ? 3 : state == "skipped" ? 4 : state == "error" ? 5 : 2;
                stepAt[i] = T; stepsDone = Math.Max(stepsDone, i + 1);
                Invalidate(Rectangle.Round(D(Pad, RowY(i), 448, 32)));
            });

            ScanResult r;
            // The scan receives the current time in milliseconds.
            try { r = sc.Run(TimeText.NowMs()); }
            catch (Exception ex)
            {
                Ui(() => Fail("Nieoczekiwany błąd skanu: " + ex.Message, false));
                return;
            }
            // Stored before sending so a failed or rejected send can resend it without rescanning.
            result = r;

            // Tryb testowy: żadnego połączenia z SelviTia, raport trafia do pliku.
            if (s == null)
            {
                // Results are gathered on the worker thread and handed to the UI in one callback;
                // err stays empty on success.
                string path = "", err = "";
                SearchOutcome sr = null;
                try
                {
                    path = TestMode.ReportPath(opt);
                    TestMode.Write(path, r.Json);
                    // A search phrase in options runs a local file search after the report is
                    // written, and its outcome is shown on the end screen.
                    if (opt.Search.Length > 0) TestMode.Search(opt, ctx, privacy, hasher, path, out sr);
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate ()
                {
                    // Marks all steps done so the bar fills completely before the end view
                    // replaces it.
                    stepsDone = Steps;
                    if (err.Length > 0) Fail("Nie udało się zapisać raportu: " + err, false);
                    else ShowTestEnd(path, sr);
                });
                return;
            }

            // A normal scan fills the bar and sends the report from the UI thread.
            Ui(delegate () { stepsDone = Steps; SendReport(); });
        }

        // ----------------------------------------------------------------- wysłanie

        private void SendReport()
        {
            // Also used for resends from the code and end views, so it always switches back to the
            // scan view with a full bar.
            view = View.Scan; stepsDone = Steps;   // pasek domknięty
            footer = "Wysyłam wynik do sprawdzającego…";
            Invalidate();

            // Snapshots of the fields for the worker thread, taken on the UI thread.
            ScanSession s = session;
            ScanResult rep = result;
            new Thread(delegate ()
            {
                ApiResult r = Api.Report(s, rep.Report);
                Ui(delegate ()
                {
                    // Success shows the end view and starts polling for file queries with the same
                    // session.
                    if (r.Status == 200) { ShowSentEnd(); StartSearchLoop(s); return; }

                    // 410, 404 or 400 mean this session cannot take the report: the code view
                    // reopens with the result kept, so the next valid code takes StartWithCode's
                    // resend path.
                    if (r.Status == 410 || r.Status == 404 || r.Status == 400)
                    {
                        view = View.Code;
                        ClearCode();
                        ShowCard(Card.Resend);
                        return;
                    }
                    // 409 is the per-check report limit, so no retry is offered.
                    if (r.Status == 409) { Fail("Warp Sentinel może wysłać najwyżej 3 raporty na jedno sprawdzenie.", false); return; }
                    // Other failures offer a manual retry; status 0 or any 5xx also schedules an
                    // automatic retry 10 s later, which OnTick fires.
                    Fail(Api.ErrorText(r), true);
                    if (r.Status == 0 || r.Status >= 500) retryAt = T + 10;
                });
            })
            { IsBackground = true, Name = "report" }.Start();
        }

        /// <summary>
        /// Clears any pending automatic retry so a manual click and the timer do not both send;
        /// does nothing unless both a session and a result exist.
        /// </summary>
        private void RetrySend()
        {
            retryAt = -1;
            if (session != null && result != null) SendReport();
        }

        private void EndAction()
        {
            // The action button retries after a retryable failure and opens the report's folder in
            // test mode; otherwise there is no button.
            if (endKind == EndKind.Failed && retryAllowed) { RetrySend(); return; }
            if (endKind == EndKind.Test && reportPath.Length > 0)
            {
                // Opens Explorer with the report file selected; the path is wrapped in quotes so
                // spaces do not split the argument.
                try { Process.Start("explorer.exe", "/select,\"" + reportPath + "\"").Dispose(); } catch { }
            }
        }

        private void ShowSentEnd()
        {
            view = View.End;
            endKind = EndKind.Sent; endAt = T;
            endSub = "Wynik ma sprawdzający";
            endText = "Nie zamykaj okna. Sprawdzający może jeszcze wyszukać pliki – okno samo się zamknie, gdy skończy.";
            // Starts in the waiting state; the query loop moves it to 1 while a query runs and to
            // 2 or 3 at the end.
            searchState = 0;
            Invalidate();
        }

        /// <summary>
        /// Deep sections only add their item count. Other sections count cheat and suspicious
        /// findings, merged case-insensitively by label plus raw text (or name when raw is empty),
        /// so a duplicate finding counts once.
        /// </summary>
        private void ShowTestEnd(string path, SearchOutcome sr)
        {
            view = View.End;
            endKind = EndKind.Test; endAt = T; reportPath = path;
            hitCheat = hitSusp = deepCount = 0;
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var sec in result.Sections)
            {
                if (sec.IsDeep) deepCount += sec.Items.Count;
                else foreach (var f in sec.Items)
                {
                    if (f.Level != "cheat" && f.Level != "suspicious") continue;
                    string key = (f.Label + "|" + (string.IsNullOrEmpty(f.Raw) ? f.Name : f.Raw)).ToLowerInvariant();
                    string prev;
                    // A key seen at both levels ends as cheat whatever the order: suspicious
                    // followed by cheat upgrades the entry, and cheat is never downgraded.
                    if (!merged.TryGetValue(key, out prev) || (prev != "cheat" && f.Level == "cheat")) merged[key] = f.Level;
                }
            }
            foreach (var lv in merged.Values) { if (lv == "cheat") hitCheat++; else hitSusp++; }
            endSub = "Tryb testowy – raport zapisany";
            // The path is passed through Privacy.Limit with 72; the search line is added only when
            // a search ran.
            endText = Privacy.Limit(path, 72, true) + (sr != null ? "\nWyszukiwanie: " + sr.Total + " wyników (plik …-szukaj.json)" : "");
            Invalidate();
        }

        /// <summary>
        /// Retry is offered only when the caller allows it and both a session and a result exist;
        /// signature, scan and file-writing failures pass false.
        /// </summary>
        private void Fail(string message, bool canRetry)
        {
            view = View.End;
            endKind = EndKind.Failed; endAt = T;
            retryAllowed = canRetry && session != null && result != null;
            endSub = message;
            endText = "Powiedz o tym sprawdzającemu.";
            Invalidate();
        }

        // ----------------------------------------------------------------- pętla wyszukiwania

        private void StartSearchLoop(ScanSession s)
        {
            // Czeka do 20 minut na zapytania sprawdzającego; kończy się także po zamknięciu okna.
            new Thread(delegate ()
            {
                // Deadline twenty minutes from the first poll, in UTC so clock changes do not
                // affect it.
                DateTime limit = DateTime.UtcNow.AddMinutes(20);
                int max = 20;
                // Becomes the final searchState: 3 on timeout or a rejected session, 2 when the
                // server reports the check finished.
                int why = 3;
                while (DateTime.UtcNow < limit && !closing)
                {
                    // Polls every 3 s and checks closing again right after waking, so a closed
                    // window makes no further request.
                    Thread.Sleep(3000);
                    if (closing) return;
                    ApiResult r = Api.Queries(s);
                    if (r.Status == 200 && r.Data != null)
                    {
                        // A positive max from the server replaces the shown limit for the
                        // following queries.
                        long? m = Json.Long(r.Data, "max"); if (m.HasValue && m.Value > 0) max = (int)m.Value;
                        foreach (object q in Json.Arr(r.Data, "queries"))
                        {
                            string qid = Json.Str(q, "id");
                            // Queries without an id are skipped, since a result could not be
                            // matched to them.
                            if (string.IsNullOrEmpty(qid)) continue;
                            int n = (int)(Json.Long(q, "n") ?? 0);
                            // n and max are copied to locals so the queued UI action sees this
                            // query's values rather than later ones.
                            int mx = max;
                            Ui(() => { searchState = 1; searchN = n; searchMax = mx; Invalidate(); });

                            SearchOutcome res;
                            try
                            {
                                // Search roots are derived from the query's scope; FileSearch
                                // limits apply to result count and duration.
                                string scope = Json.Str(q, "scope") ?? "";
                                res = FileSearch.Find(Json.Str(q, "kind") ?? "", Json.Str(q, "phrase") ?? "", scope,
                                    Scanner.SearchRoots(ctx, scope), privacy, hasher, FileSearch.MaxResults, FileSearch.Seconds);
                            }
                            catch { res = new SearchOutcome { Status = "error", Note = "błąd wyszukiwania" }; }

                            // Sent synchronously, so queries are answered one at a time in the
                            // order received.
                            SendQueryResult(s, qid, res);
                            Ui(() => { searchState = 0; Invalidate(); });
                        }
                    }
                    else if (r.Status == 404) { why = 2; break; }   // 404 = sprawdzenie zakończone
                    else if (r.Status == 400 || r.Status == 410) break;   // sesja nieważna / wygasła
                    else if (r.Status == 429) Thread.Sleep(10000);
                }
                // Reached on timeout or a break; Ui drops it if the window is already closing,
                // otherwise the window closes 10 s later.
                Ui(delegate () { searchState = why; closeAt = T + 10; Invalidate(); });
            })
            { IsBackground = true, Name = "search", Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Makes up to 4 attempts, 3 s apart: 200 ends, any other 4xx except 429 is final, while
        /// 429, status 0 and 5xx retry; after the fourth failure the result is dropped.
        /// </summary>
        private static void SendQueryResult(ScanSession s, string queryId, SearchOutcome res)
        {
            JsonObj body = FileSearch.ResultBody(s.Code, s.ScanId, queryId, res);
            for (int i = 0; i < 4; i++)
            {
                ApiResult a = Api.QueryResult(body);
                if (a.Status == 200) return;
                if (a.Status >= 400 && a.Status < 500 && a.Status != 429) return;
                // 429 i błędy serwera: krótko czekaj i ponów.
                Thread.Sleep(3000);
            }
        }

        // ================================================================= rysowanie

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is filled only within the clip; each painter uses Vis to skip
            // elements outside it.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (var bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, e.ClipRectangle);

            switch (view)
            {
                case View.Code: PaintCode(g, e.ClipRectangle); break;
                case View.Scan: PaintScan(g, e.ClipRectangle); break;
                case View.End: PaintEnd(g, e.ClipRectangle); break;
            }
        }

        /// <summary>
        /// Compares after rounding to whole pixels, the same rounding Inv uses when invalidating.
        /// </summary>
        private static bool Vis(Rectangle clip, RectangleF r) => clip.IntersectsWith(Rectangle.Round(r));

        /// <summary>
        /// Disposes the timer, tooltip and every font created in the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose(); tip.Dispose();
                foreach (Font f in new[] { fBody, fSmall, fSmall14, fSemi16, fSemi14, fTitle, fTitle22, fTitle26, fSub16, fMono, fMonoSmall, fSemi13 }) f?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ----------------------------------------------------------------- kod

        private RectangleF CellRect(int i) => D(Pad + i * (CellW + CellGap), CellsY, CellW, CellH);
        private RectangleF CellsRect() => D(Pad, CellsY, 376, CellH);

        private void PaintCode(Graphics g, Rectangle clip)
        {
            double t = T;
            // nagłówek
            if (Vis(clip, D(Pad, 30, 448, 50)))
            {
                PaintLogo(g, D(Pad, 30, 46, 46));
                Draw.Spaced(g, "WARP SENTINEL", fTitle, Theme.Text, X(96), X(31), X(1.5f));
                Draw.Spaced(g, "SELVITIA", fSmall, Theme.Muted, X(97), X(63), X(1));
            }

            // info kafelek; przy ponownym wysłaniu – wyjaśnienie
            if (Vis(clip, D(Pad, 96, 448, 90)))
            {
                // After a scan the paragraph explains the resend in amber instead of showing the
                // info text and link.
                if (result != null) Draw.Paragraph(g, ResendInfo, fSmall14, Theme.Amber, X(Pad), X(100), X(448), X(21), false);
                else PaintInfo(g);
            }

            // pole kodu
            if (Vis(clip, D(Pad, 196, 448, 26)))
            {
                Draw.Text(g, "Kod od sprawdzającego", fSemi16, Theme.Text, X(Pad), X(198));
                RectangleF cr = CellsRect();
                const string pasteText = "Wklej kod  Ctrl+V";
                float pw = X(10) + Draw.Measure(g, pasteText, fSmall).Width + X(10);
                // The paste button is right-aligned with the cells and its hit area is recorded
                // here, so it stays from the last paint that covered this row.
                pasteRect = new RectangleF(cr.Right - pw, X(196), pw, X(24));
                bool ph = hover == "paste" && !busy;
                Draw.FillRound(g, ph ? Theme.A(Theme.Cyan, 0.14) : Theme.Panel, pasteRect, X(12));
                Draw.StrokeRound(g, ph ? Theme.Cyan : Theme.CyanLine, X(1), pasteRect, X(12));
                Draw.Text(g, pasteText, fSmall, busy ? Theme.Muted : Theme.Cyan, pasteRect.X + X(10), pasteRect.Y + (pasteRect.Height - Draw.Measure(g, pasteText, fSmall).Height) / 2);
            }
            for (int i = 0; i < CheckCode.Length; i++)
            {
                RectangleF r = CellRect(i);
                // Skipped only when the cell and its 6-unit halo lie fully outside the clip.
                if (!Vis(clip, Draw.Inflate(r, 6))) continue;
                // The cursor sits on the first empty cell and is hidden while a request runs.
                bool cursor = i == typed && !busy;
                bool filled = i < typed;
                if (cursor)
                {
                    // pulsująca ramka + migająca pionowa kreska
                    double pulse = (Math.Sin(t * Math.PI * 2 / 1.4 - Math.PI / 2) + 1) / 2;
                    // pulse rises from 0 to 1 and back every 1.4 s; the halo grows up to 4 units
                    // and is skipped while under 0.3 px.
                    float grow = X((float)(4 * pulse));
                    if (grow > 0.3f) Draw.FillRound(g, Theme.A(Theme.Cyan, 0.18 * pulse), Draw.Inflate(r, grow), X(10) + grow);
                    Draw.FillRound(g, Theme.Panel, r, X(10));
                    Draw.StrokeRound(g, Theme.Cyan, X(2), r, X(10));
                    // The caret shows during the first half of each second.
                    if (t % 1.0 < 0.5)
                        using (var b = new SolidBrush(Theme.Cyan)) g.FillRectangle(b, r.X + r.Width / 2 - X(1), r.Y + (r.Height - X(30)) / 2, X(2), X(30));
                }
                else if (filled)
                {
                    Draw.FillRound(g, Theme.Panel, r, X(10));
                    // Filled cells turn red while the bad-code card is set.
                    Draw.StrokeRound(g, card == Card.BadCode ? Theme.Red : Theme.CyanLine, X(1), r, X(10));
                }
                else
                {
                    Draw.FillRound(g, Theme.TitleBar, r, X(10));
                    Draw.StrokeRound(g, Theme.Line, X(1), r, X(10));
                }
                if (filled)
                {
                    // k eases from 0 toward 1 over 0.25 s after typing, fading the character in
                    // while it rises from 6 units below center.
                    double k = Draw.EaseOut((t - typedAt[i]) / 0.25);
                    string s = cells[i].ToString();
                    SizeF sz = Draw.Measure(g, s, fMono);
                    float dy = r.Y + (r.Height - sz.Height) / 2 + X((float)(6 * (1 - k)));
                    Draw.Text(g, s, fMono, Theme.A(Theme.Text, k), r.X + (r.Width - sz.Width) / 2, dy);
                }
            }
            if (Vis(clip, D(Pad, 300, 448, 20))) Draw.Text(g, "6 znaków – sprawdzający podaje go na kanale na Discordzie", fSmall, Theme.Muted, X(Pad), X(302));

            // przycisk Rozpocznij (po skanie: Wyślij wynik)
            startRect = D(Pad, StartY, 448, 48);
            if (Vis(clip, startRect))
            {
                // Active only with a complete code and no request running, matching the hover
                // rule.
                bool active = typed == CheckCode.Length && !busy;
                if (active)
                {
                    Draw.FillRound(g, hover == "start" ? Theme.CyanHover : Theme.Cyan, startRect, X(12));
                }
                else
                {
                    Draw.FillRound(g, Theme.Panel, startRect, X(12));
                    Draw.StrokeRound(g, busy ? Theme.CyanLine : Theme.Line, X(1), startRect, X(12));
                }
                Color tc = active ? Theme.Bg : (busy ? Theme.Cyan : Theme.Muted);
                // While busy the caption shows the connection attempt; once a result exists the
                // button sends it instead of starting a check.
                string caption = busy ? "Łączę z selvitia.example…" : result != null ? "Wyślij wynik" : "Rozpocznij sprawdzanie";
                SizeF tSz = Draw.Measure(g, caption, fSemi16);
                Draw.Text(g, caption, fSemi16, tc, startRect.X + (startRect.Width - tSz.Width) / 2, startRect.Y + (startRect.Height - tSz.Height) / 2);
            }

            // kafelek komunikatu
            PaintCard(g, clip, t);

            // stopka
            if (Vis(clip, D(0, 554, W, 54)))
            {
                float x = X(Pad), y = X(558);
                // Pill returns its width, so x moves right by the width plus an 8-unit gap; icon 1
                // draws a tick and icon 2 an exclamation mark.
                x += Pill(g, x, y, ctx.IsAdmin ? "Administrator" : "Bez administratora", fSmall, ctx.IsAdmin ? Theme.Green : Theme.Amber, Theme.A(ctx.IsAdmin ? Theme.Green : Theme.Amber, 0.1), ctx.IsAdmin ? 1 : 2) + X(8);
                x += Pill(g, x, y, "Wersja 1.2.0", fSmall, Theme.Muted, Theme.Panel, 0) + X(8);
                string sha = SelfFile.Sha256.ToUpperInvariant();
                // Shows the first and last four characters of the upper-cased digest.
                string shaShort = sha.Substring(0, 4) + "…" + sha.Substring(sha.Length - 4);
                float hashW = Pill(g, x, y, shaShort, fMonoSmall, hover == "hash" ? Theme.Text : Theme.Muted, Theme.Panel, 0);
                // The hit area matches the pill so hovering shows the full digest and a click
                // copies it.
                hashRect = new RectangleF(x, y, hashW, X(24));
            }
        }

        /// <summary>
        /// Appends the link word to the info text before wrapping so it flows as the last word; the
        /// final line is then split and the word drawn in link color, recording linkRect.
        /// </summary>
        private void PaintInfo(Graphics g)
        {
            float x = X(Pad), y = X(100), w = X(448), lh = X(21);
            string pre = Info + " Zasady";
            var lines = Draw.Wrap(g, pre, fSmall14, w);
            for (int i = 0; i < lines.Count; i++, y += lh)
            {
                string l = lines[i];
                bool last = i == lines.Count - 1;
                // Lines other than the last, or a last line that does not end with the link word,
                // are drawn plainly.
                if (!last || !l.EndsWith("Zasady")) { Draw.Text(g, l, fSmall14, Theme.Muted, x, y); continue; }
                // Ostatni wiersz kończy się odnośnikiem „Zasady”.
                string head = l.Substring(0, l.Length - "Zasady".Length);
                if (head.Length > 0) Draw.Text(g, head, fSmall14, Theme.Muted, x, y);
                float w0 = head.Length > 0 ? Draw.Measure(g, head, fSmall14).Width : 0;
                float wz = Draw.Measure(g, "Zasady", fSmall14).Width;
                Color lc = hover == "link" ? Theme.CyanHover : Theme.Cyan;
                Draw.Text(g, "Zasady", fSmall14, lc, x + w0, y);
                linkRect = new RectangleF(x + w0, y, wz, lh);
                if (hover == "link") using (var p = new Pen(lc, X(1))) g.DrawLine(p, x + w0, y + X(18), x + w0 + wz, y + X(18));
            }
        }

        /// <summary>
        /// Returns the total width: 10 units of padding on each side, 14 units for an icon when
        /// present, plus the text width.
        /// </summary>
        private float Pill(Graphics g, float x, float y, string text, Font f, Color fg, Color bg, int icon)
        {
            float iconW = icon > 0 ? X(14) : 0;
            float w = X(10) + iconW + Draw.Measure(g, text, f).Width + X(10);
            RectangleF r = new RectangleF(x, y, w, X(24));
            Draw.FillRound(g, bg, r, X(12));
            float tx = x + X(10);
            if (icon == 1) Draw.Tick(g, fg, X(1.6f), new PointF(tx + X(1), y + X(12.5f)), new PointF(tx + X(4), y + X(15.5f)), new PointF(tx + X(10), y + X(8.5f)), 1);
            if (icon == 2) Draw.Text(g, "!", fSemi13, fg, tx + X(2), y + X(4));
            Draw.Text(g, text, f, fg, tx + iconW, y + (X(24) - Draw.Measure(g, text, f).Height) / 2);
            return w;
        }

        // Logo: tarcza z ptaszkiem na gradientowym kafelku.
        private void PaintLogo(Graphics g, RectangleF r)
        {
            // Corner radius is 12/46 of the tile width, keeping the same shape at any size.
            using (var br = new LinearGradientBrush(r, Theme.Cyan, Theme.Violet, 45f))
                Draw.FillRound(g, br, r, r.Width * 12f / 46f);
            // Ikona w siatce 24×24; skaluj i wyśrodkuj ją.
            float k = (r.Width * 26f / 46f) / 24f;
            float ox = r.X + (r.Width - 24 * k) / 2, oy = r.Y + (r.Height - 24 * k) / 2;
            PointF P(float x, float y) => new PointF(ox + x * k, oy + y * k);
            using (var path = new GraphicsPath())
            using (var w = new Pen(Theme.Bg, 2.4f * k))
            {
                w.LineJoin = LineJoin.Round; w.StartCap = w.EndCap = LineCap.Round;
                // Traces the shield outline as a closed figure; the check mark is drawn separately
                // with the same pen.
                path.AddLine(P(12, 3), P(19, 6)); path.AddLine(P(19, 6), P(19, 12));
                path.AddBezier(P(19, 12), P(19, 16.5f), P(16, 19.5f), P(12, 21));
                path.AddBezier(P(12, 21), P(8, 19.5f), P(5, 16.5f), P(5, 12));
                path.AddLine(P(5, 12), P(5, 6)); path.CloseFigure();
                g.DrawPath(w, path);
                g.DrawLines(w, new[] { P(9, 12), P(11, 14), P(15, 10) });
            }
        }

        // ----------------------------------------------------------------- skan

        private float RowY(int i) => 122 + i * 32;

        /// <summary>
        /// Draws the title, the progress bar with its moving shine, the part counter and elapsed
        /// time, the step list and the footer, each only where it meets the clip.
        /// </summary>
        private void PaintScan(Graphics g, Rectangle clip)
        {
            double t = T;
            if (Vis(clip, D(Pad, 24, 448, 36))) Draw.Spaced(g, "SPRAWDZANIE", fTitle22, Theme.Text, X(Pad), X(27), X(1));

            // pasek postępu
            RectangleF track = D(Pad, 72, 448, 8);
            if (Vis(clip, track))
            {
                Draw.FillRound(g, Theme.Track, track, track.Height / 2);
                float fillW = (float)(track.Width * Draw.Clamp01(barShown));
                if (fillW > 1)
                {
                    // The fill is at least as wide as it is tall, so its rounded ends always form
                    // a full pill.
                    RectangleF fill = new RectangleF(track.X, track.Y, Math.Max(fillW, track.Height), track.Height);
                    using (var br = new LinearGradientBrush(new RectangleF(track.X, track.Y, Math.Max(fill.Width, 2), track.Height), Theme.Cyan, Theme.Violet, 0f))
                        Draw.FillRound(g, br, fill, track.Height / 2);
                    if (stepsDone < Steps)
                    {
                        // A 120-unit shine band starts 200 units left of the track and sweeps
                        // across every 1.6 s while steps remain.
                        float sw = X(120), shine = (float)(track.X - X(200) + ((t % 1.6) / 1.6) * X(W));
                        RectangleF sr = new RectangleF(shine, track.Y, sw, track.Height);
                        // The clip is saved and restored so the shine is confined to the rounded
                        // fill without affecting later drawing.
                        var old = g.Clip;
                        using (GraphicsPath clip2 = Draw.Round(fill, track.Height / 2))
                        {
                            g.SetClip(clip2, CombineMode.Intersect);
                            using (var br = new LinearGradientBrush(new RectangleF(shine - 1, track.Y, sw + 2, track.Height), Color.Transparent, Color.Transparent, 0f))
                            { br.InterpolationColors = new ColorBlend { Colors = new[] { Theme.A(Theme.White, 0), Theme.A(Theme.White, 0.35), Theme.A(Theme.White, 0) }, Positions = new[] { 0f, 0.5f, 1f } }; g.FillRectangle(br, sr); }
                        }
                        g.Clip = old;
                    }
                }
            }
            if (Vis(clip, D(Pad, 84, 448, 18)))
            {
                // Shows the step in progress, capped at the total: with 3 done it reads part 4 of
                // 12.
                int current = Math.Min(Steps, stepsDone + 1);
                Draw.Text(g, "Część " + current + " z " + Steps, fSmall, Theme.Muted, X(Pad), X(86));
                // Elapsed time as m:ss, e.g. 75 s gives 1:15.
                int secs = (int)(t - scanStartedAt);
                Draw.TextRight(g, (secs / 60) + ":" + (secs % 60).ToString("00"), fSmall, Theme.Muted, X(484), X(86));
            }

            // lista kroków
            RectangleF all = D(Pad, 112, 448, 32 * Steps + 18);
            if (Vis(clip, all))
            {
                Draw.FillRound(g, Theme.Panel, all, X(14));
                Draw.StrokeRound(g, Theme.Line, X(1), all, X(14));
                for (int i = 0; i < Steps; i++)
                {
                    RectangleF row = D(Pad + 14, RowY(i), 420, 32);
                    if (!Vis(clip, row)) continue;
                    int st = stepState[i];
                    float cy = row.Y + row.Height / 2, cx = row.X + X(9);
                    Color titleC;
                    // The running step is highlighted, waiting steps are muted, and finished ones
                    // use normal text.
                    switch (st) { case 1: titleC = Theme.White; break; case 0: titleC = Theme.Muted; break; default: titleC = Theme.Text; break; }

                    if (st == 0)
                    {
                        using (var p = new Pen(Theme.Wait, X(1.6f))) g.DrawEllipse(p, cx - X(5), cy - X(5), X(10), X(10));
                    }
                    else if (st == 1)
                    {
                        // kropka pulsuje co sekundę
                        double k = (Math.Sin(t * Math.PI * 2 / 1.0 - Math.PI / 2) + 1) / 2;
                        // The dot shrinks to 70% and fades as k rises, once a second.
                        float rx = X((float)(5 * (1 - 0.3 * k)));
                        using (var b = new SolidBrush(Theme.A(Theme.Cyan, 1 - 0.55 * k))) g.FillEllipse(b, cx - rx, cy - rx, rx * 2, rx * 2);
                    }
                    else if (st == 4 || st == 5)
                    {
                        using (var p = new Pen(st == 5 ? Theme.Amber : Theme.Muted, X(2))) { p.StartCap = p.EndCap = LineCap.Round; g.DrawLine(p, cx - X(5), cy, cx + X(5), cy); }
                    }
                    else
                    {
                        // The tick grows from 40% to full size and fades in over 0.35 s after the
                        // step finishes; partial steps use amber.
                        double k = Draw.EaseOut((t - stepAt[i]) / 0.35);
                        float scale = (float)(0.4 + 0.6 * k);
                        Color tick = Theme.A(st == 3 ? Theme.Amber : Theme.Green, k);
                        Draw.Tick(g, tick, X(2.2f), new PointF(cx - X(5) * scale, cy + X(0.5f) * scale), new PointF(cx - X(1.5f) * scale, cy + X(4) * scale), new PointF(cx + X(5.5f) * scale, cy - X(4) * scale), 1);
                    }

                    // Titles come from Scanner.StepTitles by index, so their count must cover
                    // Steps.
                    Draw.Text(g, Scanner.StepTitles[i], fBody, titleC, row.X + X(30), cy - X(10));
                    string state = StateText[st];
                    if (state.Length > 0) Draw.TextRight(g, state, fSmall, st == 3 || st == 5 ? Theme.Amber : Theme.Muted, row.Right, cy - X(8));
                }
            }

            if (Vis(clip, D(0, 558, W, 30))) Draw.TextCentered(g, footer, fSmall14, Theme.Muted, X(W / 2), X(564));
        }

        /// <summary>
        /// Every animation here is timed from endAt, so entering the end view again restarts them.
        /// </summary>
        private void PaintEnd(Graphics g, Rectangle clip)
        {
            double t = T, local = t - endAt;
            Color accent = endKind == EndKind.Failed ? Theme.Amber : Theme.Green;

            // odznaka: pop
            float cx = X(W / 2), cy = X(94), badgeR = X(46);
            // Two-second cycle: for the first 1.4 s a halo expands by up to 18 units and fades,
            // then the disc is refilled with background to hide the halo inside the ring.
            double k = local % 2.0 / 2.0;
            if (k < 0.7)
            {
                double pk = k / 0.7;
                float extra = X((float)(18 * pk));
                using (var b = new SolidBrush(Theme.A(accent, 0.45 * (1 - pk)))) g.FillEllipse(b, cx - badgeR - extra, cy - badgeR - extra, (badgeR + extra) * 2, (badgeR + extra) * 2);
                using (var b = new SolidBrush(Theme.Bg)) g.FillEllipse(b, cx - badgeR, cy - badgeR, badgeR * 2, badgeR * 2);
            }
            using (var p = new Pen(accent, X(3))) g.DrawEllipse(p, cx - badgeR + X(1.5f), cy - badgeR + X(1.5f), badgeR * 2 - X(3), badgeR * 2 - X(3));
            if (endKind == EndKind.Failed)
            {
                using (var p = new Pen(accent, X(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(p, cx, cy - X(16), cx, cy + X(5));
                    using (var b = new SolidBrush(accent)) g.FillEllipse(b, cx - X(2.5f), cy + X(12), X(5), X(5));
                }
            }
            else
            {
                // ptaszek 44 px w odznace
                float unit = X(44) / 24f, ox = cx - X(22), oy = cy - X(22);
                // A 44-unit check on a 24-unit grid; the last argument eases from 0 to 1 between
                // 0.2 s and 0.8 s.
                Draw.Tick(g, accent, 2.6f * unit, new PointF(ox + 5 * unit, oy + 12.5f * unit), new PointF(ox + 9.5f * unit, oy + 17 * unit), new PointF(ox + 19 * unit, oy + 7.5f * unit), Draw.EaseOut((local - 0.2) / 0.6));
            }

            string title = endKind == EndKind.Failed ? "WYNIK NIE WYSŁANY" : "SKAN ZAKOŃCZONY";
            // Title and subtitle fade in and slide up 8 units, starting at 0.5 s and 0.7 s.
            double kt = Draw.EaseOut((local - 0.5) / 0.5), ks = Draw.EaseOut((local - 0.7) / 0.5);
            if (kt > 0) Draw.SpacedCentered(g, title, fTitle26, Theme.A(Theme.Text, kt), X(W / 2), X(158 + (float)(8 * (1 - kt))), X(1));
            if (ks > 0)
            {
                var subLines = Draw.Wrap(g, endSub, fSub16, X(448));
                float y = X(200 + (float)(8 * (1 - ks)));
                foreach (string l in subLines) { Draw.TextCentered(g, l, fSub16, Theme.A(Theme.Text, ks), X(W / 2), y); y += X(22); }
            }
            // The body text moves down 22 units for each subtitle line after the first.
            float textY = X(232) + Math.Max(0, Draw.Wrap(g, endSub, fSub16, X(448)).Count - 1) * X(22);
            Draw.Paragraph(g, endText, fSmall14, Theme.Muted, X(70), textY, X(380), X(19.5f), true);

            // -- karta stanu --
            RectangleF st = D(Pad, 290, 448, 50);
            // An empty title hides the status card, as after a failure with no retry pending.
            string stTitle = "", stCount = "";
            Color stColor = Theme.Wait;
            bool spin = false;
            switch (endKind)
            {
                case EndKind.Sent:
                    switch (searchState)
                    {
                        case 1: stTitle = "Sprawdzający wyszukuje pliki"; stCount = "zapytanie " + searchN + " z " + searchMax; stColor = Theme.Cyan; spin = true; break;
                        case 2: stTitle = "Sprawdzenie zakończone"; stColor = Theme.Green; break;
                        case 3: stTitle = "Wyszukiwanie zakończone"; break;
                        default: stTitle = "Czekam na sprawdzającego"; stCount = searchN > 0 ? "gotowe: " + searchN + " z " + searchMax : ""; stColor = Theme.CyanLine; break;
                    }
                    // Once a close is scheduled, the countdown replaces the count text.
                    if (closeAt > 0) { stCount = "zamykam za " + Math.Max(0, (int)Math.Ceiling(closeAt - t)) + " s"; }
                    break;
                case EndKind.Test:
                    stTitle = "Trafienia: " + hitCheat + " cheat, " + hitSusp + " podejrzane";
                    stCount = "pozycji spisów: " + deepCount;
                    // Red when any cheat hit exists, amber for suspicious only, green otherwise.
                    stColor = hitCheat > 0 ? Theme.Red : hitSusp > 0 ? Theme.Amber : Theme.Green;
                    break;
                case EndKind.Failed:
                    if (retryAt > 0) { stTitle = "Ponowię wysłanie"; stCount = "za " + Math.Max(0, (int)Math.Ceiling(retryAt - t)) + " s"; stColor = Theme.Amber; spin = true; }
                    break;
            }
            if (stTitle.Length > 0)
            {
                Draw.FillRound(g, Theme.Panel, st, X(14));
                Draw.StrokeRound(g, spin ? Theme.CyanLine : Theme.Line, X(1), st, X(14));
                float dx = st.X + X(16), dy = st.Y + st.Height / 2;
                if (spin)  // pulsujący ślad wokół kropki
                {
                    // The halo grows during the first half of a 1.2 s cycle and stays at full
                    // size, faded out, for the rest.
                    double kk = (t % 1.2) / 1.2, rk = kk < 0.5 ? kk / 0.5 : 1;
                    float rr = X((float)(7 * rk));
                    using (var bs = new SolidBrush(Theme.A(stColor, 0.55 * (1 - rk)))) g.FillEllipse(bs, dx - rr, dy - X(5) - rr, X(10) + rr * 2, X(10) + rr * 2);
                }
                using (var bd = new SolidBrush(stColor)) g.FillEllipse(bd, dx, dy - X(5), X(10), X(10));
                Draw.Text(g, stTitle, fBody, Theme.Text, dx + X(22), dy - X(10));
                if (stCount.Length > 0) Draw.TextRight(g, stCount, fSmall, Theme.Muted, st.Right - X(16), dy - X(8));
            }

            // -- przyciski --
            closeRect = D(Pad, 536, 448, 46);
            string closeText = endKind == EndKind.Sent ? "Zamknij (zakończy też wyszukiwanie)" : "Zamknij";
            Draw.StrokeRound(g, hover == "close" ? Theme.Muted : Theme.Line, X(1), closeRect, X(12));
            {
                SizeF sz = Draw.Measure(g, closeText, fBody);
                Draw.Text(g, closeText, fBody, Theme.Muted, closeRect.X + (closeRect.Width - sz.Width) / 2, closeRect.Y + (closeRect.Height - sz.Height) / 2);
            }

            // Cleared on every paint so an action area from an earlier end state cannot be
            // clicked.
            actionRect = RectangleF.Empty;
            string actionText = endKind == EndKind.Test ? "Otwórz folder raportu" : (endKind == EndKind.Failed && retryAllowed ? "Spróbuj ponownie" : "");
            if (actionText.Length > 0)
            {
                actionRect = D(Pad, 478, 448, 46);
                Draw.FillRound(g, hover == "action" ? Theme.CyanHover : Theme.Cyan, actionRect, X(12));
                SizeF sz = Draw.Measure(g, actionText, fSemi16);
                Draw.Text(g, actionText, fSemi16, Theme.Bg, actionRect.X + (actionRect.Width - sz.Width) / 2, actionRect.Y + (actionRect.Height - sz.Height) / 2);
            }
        }

        // ----------------------------------------------------------------- karta komunikatu

        private enum Card { None, BadCode, Expired, NoAdmin, NoNet, TooMany, Limit, Server, Resend }
        /// <summary>
        /// Code view layout in 96-DPI units; the card starts below the start button.
        /// </summary>
        private const float CellsY = 228, CellW = 56, CellH = 64, CellGap = 8, StartY = 336, CardY = 400;

        /// <summary>
        /// None and Resend draw nothing and clear both hit areas, so the card button cannot be
        /// clicked.
        /// </summary>
        private void PaintCard(Graphics g, Rectangle clip, double t)
        {
            Card c = ShownCard;
            if (c == Card.None || c == Card.Resend)
            {
                cardRect = cardButtonRect = RectangleF.Empty;
                return;
            }

            string title, msg, button = "";
            Color col;
            int icon = 0;
            switch (c)
            {
                case Card.BadCode: col = Theme.Red; title = "Zły kod"; msg = "Sprawdź 6 znaków od sprawdzającego i wpisz albo wklej je jeszcze raz."; button = "Wpisz ponownie"; break;
                case Card.Expired: col = Theme.Amber; icon = 1; title = "Kod wygasł"; msg = "Kod działa 15 minut. Poproś sprawdzającego o nowy."; button = "Wpisz nowy kod"; break;
                case Card.NoAdmin: col = Theme.Amber; title = "Bez uprawnień administratora"; msg = "Skan będzie uboższy (bez śladów uruchamiania i dziennika dysku). Sprawdzający to zobaczy."; button = "Uruchom jako administrator"; break;
                case Card.NoNet: col = Theme.Muted; icon = 2; title = "Brak połączenia z SelviTia"; msg = "Sprawdź internet. Program spróbuje ponownie za kilka sekund."; break;
                case Card.TooMany: col = Theme.Amber; title = "Za dużo prób"; msg = "Odczekaj minutę i spróbuj ponownie."; break;
                case Card.Limit: col = Theme.Red; title = "Limit raportów"; msg = "Warp Sentinel wysłał już 3 raporty w tym sprawdzeniu. Powiedz o tym sprawdzającemu."; break;
                default: col = Theme.Amber; title = "Błąd serwera"; msg = cardExtra.Length > 0 ? cardExtra : "Spróbuj ponownie za chwilę."; break;
            }

            float x = X(Pad), rightX = X(484), textX = x + X(58), wMax = rightX - textX - X(16);
            var lines = Draw.Wrap(g, msg, fSmall14, wMax);
            // Height is padding, title, text lines at 20 units each and an optional button row:
            // two lines with a button give 14+20+40+38+14 = 126 units.
            float h = X(14) + X(20) + lines.Count * X(20) + (button.Length > 0 ? X(38) : 0) + X(14);

            float sx = x;
            double age = t - shakeAt;
            // Interpolates keyframe offsets over 0.55 s: at 0.11 s u ≈ 1.33, between -7 and 6,
            // giving about -2.7 units.
            if (c == Card.BadCode && age >= 0 && age < 0.55)
            {
                // drganie w bok, które wygasa
                double[] k = { 0, -7, 6, -4, 3, -1, 0 };
                double u = age / 0.55 * 6.666;
                int i = Math.Min(5, (int)Math.Floor(u)), i2 = Math.Min(6, i + 1);
                double f2 = u - Math.Floor(u);
                double dx = k[i] + (k[i2] - k[i]) * f2;
                sx = x + X((float)dx);
            }
            cardRect = new RectangleF(sx, X(CardY), X(448), h);
            // cardRect is recorded before the visibility check, so OnTick can invalidate the shake
            // area even when this paint does not reach it.
            if (!Vis(clip, Draw.Inflate(cardRect, 10))) return;

            Draw.FillRound(g, Theme.Panel, cardRect, X(14));
            // The NoNet card keeps a neutral outline; the others use a faint version of their
            // color.
            Draw.StrokeRound(g, c == Card.NoNet ? Theme.Line : Theme.A(col, 0.45), X(1), cardRect, X(14));
            RectangleF circ = new RectangleF(cardRect.X + X(16), cardRect.Y + X(14), X(28), X(28));
            using (var b = new SolidBrush(col)) g.FillEllipse(b, circ);
            PaintCardIcon(g, circ, icon);

            float ty = cardRect.Y + X(14);
            Draw.Text(g, title, fSemi14, Theme.Text, cardRect.X + (textX - x), ty + X(1));
            ty += X(22);
            foreach (string l in lines) { Draw.Text(g, l, fSmall14, Theme.Muted, cardRect.X + (textX - x), ty); ty += X(20); }
            if (button.Length > 0)
            {
                SizeF sz = Draw.Measure(g, button, fSemi13);
                // The button sits under the last text line and moves with the shake together with
                // the card.
                cardButtonRect = new RectangleF(cardRect.X + (textX - x), ty + X(6), sz.Width + X(28), X(32));
                Draw.FillRound(g, hover == "card" ? ControlPaint.Light(col, 0.25f) : col, cardButtonRect, X(10));
                Draw.Text(g, button, fSemi13, Theme.Bg, cardButtonRect.X + X(14), cardButtonRect.Y + (cardButtonRect.Height - sz.Height) / 2);
            }
            else cardButtonRect = RectangleF.Empty;
        }

        /// <summary>
        /// Draws a clock for icon 1, a pulse line for icon 2 and an exclamation mark otherwise,
        /// centered in the colored circle.
        /// </summary>
        private void PaintCardIcon(Graphics g, RectangleF r, int icon)
        {
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            using (var p = new Pen(Theme.Bg, X(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (icon == 1)  // zegar
                {
                    g.DrawEllipse(p, cx - X(7), cy - X(6), X(14), X(14));
                    g.DrawLine(p, cx, cy + X(1), cx, cy - X(3));
                    g.DrawLine(p, cx, cy + X(1), cx + X(3), cy + X(3));
                    g.DrawLine(p, cx - X(2.5f), cy - X(9), cx + X(2.5f), cy - X(9));
                }
                else if (icon == 2)  // puls
                {
                    g.DrawLines(p, new[] { new PointF(cx - X(8), cy + X(1)), new PointF(cx - X(3), cy + X(1)), new PointF(cx, cy - X(4)), new PointF(cx + X(3), cy + X(5)), new PointF(cx + X(8), cy - X(1)) });
                }
                else
                {
                    // The exclamation mark is centered by its measured size.
                    SizeF sz = Draw.Measure(g, "!", fSemi16);
                    Draw.Text(g, "!", fSemi16, Theme.Bg, cx - sz.Width / 2, cy - sz.Height / 2);
                }
            }
        }
    }
}
