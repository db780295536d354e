/*
 * Builds a borderless, fixed-layout launcher window that draws every control on a 1672×941 canvas
 * over a skin bitmap and scales it with a Viewbox. It runs in one of two modes. Player mode
 * installs, verifies, adopts and launches a client through DistributionClient and updates the
 * launcher itself through LauncherSelfUpdate. Lab mode runs UpdateEngine against the local
 * lab/feed and lab/client folders. Each long operation runs on a thread pool task that pushes
 * UpdateProgress into the shared `latest` field. A 110 ms timer copies that value into the footer.
 * The shared `work` field is non-null only while an operation runs; it blocks a second start and
 * turns a window close into a cancel followed by a close. Render rebuilds the whole canvas from
 * the current fields, so any state change is followed by Render or RefreshProgress.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Markup;
using PriveDor.Updating;

namespace PriveDor
{
    public sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Design coordinates: every Put position below is in this pixel space, and the skin bitmap
        /// must have exactly this size or the constructor throws.
        /// </summary>
        private const double DesignWidth = 1672;
        private const double DesignHeight = 941;
        private readonly Canvas canvas = new Canvas { Width = DesignWidth, Height = DesignHeight };
        /// <summary>
        /// Started when an operation begins and stopped in its finally block, so the footer is
        /// polled only while a run is active.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
        /// <summary>
        /// Lab-mode working root next to the executable; its client and feed subfolders are the
        /// update target and source.
        /// </summary>
        private readonly string labRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lab");
        private readonly bool playerMode;
        private readonly DistributionChannel channel;
        /// <summary>
        /// Release returned by the last launcher check; null means none is known, which switches
        /// the player-page button between check and apply.
        /// </summary>
        private LauncherRelease launcherUpdate;
        /// <summary>
        /// Non-null while a launcher check is in flight; it guards against a second check and keeps
        /// the apply button disabled.
        /// </summary>
        private WorkControl launcherCheck;
        /// <summary>
        /// recoveryStatus holds the health-report failure text and is shown before launcherStatus,
        /// so a later launcher check cannot overwrite it.
        /// </summary>
        private string launcherStatus = "—", recoveryStatus = "";
        private DistributionClient distribution;
        private ReleaseManifest installedRelease;
        private bool playerReady;
        /// <summary>
        /// DateTime.MinValue means the speed baseline for the current download has not been
        /// captured yet; each player run resets it.
        /// </summary>
        private DateTime transferStarted;
        private long transferStartBytes;
        private readonly string settingsPath;
        private readonly LauncherSettings settings;
        private readonly BitmapImage skin;
        private Canvas pageLayer, modalLayer;
        private TextBlock progressText, progressPercent, footerDetail;
        private Border progressFill;
        private Button play, update, verify, pause, cancel;
        /// <summary>
        /// Non-null exactly while an operation runs; every start method returns early when it is
        /// set, and Closing cancels instead of closing.
        /// </summary>
        private WorkControl work;
        /// <summary>
        /// Written from background threads through the progress callbacks and read on the UI thread
        /// by RefreshProgress, so it is volatile and read into a local before use.
        /// </summary>
        private volatile UpdateProgress latest;
        /// <summary>
        /// outcome is a small string state machine ("idle", "running", then a result such as
        /// "installed", "client-ready", "cancelled" or "error") that RefreshProgress maps to status
        /// text; resultDetail carries a count or an error message for it.
        /// </summary>
        private string page = "home", outcome = "idle", resultDetail = "";
        private Style buttonStyle;
        /// <summary>
        /// ready is set at the end of the constructor so ApplySize only re-centres on later
        /// resizes; closeAfterWork records a close requested during a run.
        /// </summary>
        private bool ready, closeAfterWork;

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB" strings, so the eight-digit colours used below carry
        /// alpha in their first byte.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Picks the first (UA) string for any language value other than exactly "RU".
        /// </summary>
        private string T(string ua, string ru)
        {
            return settings.Language == "RU" ? ru : ua;
        }

        /// <summary>
        /// healthJob and healthToken are only consulted in player mode, after the first frame
        /// renders. Player mode keeps settings under the local application data folder, while lab
        /// mode keeps them beside the executable.
        /// </summary>
        public LauncherWindow(bool connectedPlayer = false, string healthJob = null, string healthToken = null)
        {
            playerMode = connectedPlayer;
            settingsPath = playerMode
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveDor", "Launcher", "user-settings.json")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user-settings.json");
            settings = LauncherSettings.Load(settingsPath);
            // Only player mode loads a channel; lab mode gets a default one whose launcher feed
            // stays unused because CheckLauncherUpdate returns early outside player mode.
            channel = playerMode ? DistributionChannel.Load() : new DistributionChannel();
            if (playerMode) settings.FeedUrl = channel.ResolveClientFeed(settings.FeedUrl);
            // When the install marker sits in the launcher's own folder, the launcher counts as
            // living inside the client, so that folder replaces the saved client folder; the
            // trailing backslash is trimmed to match folder-picker paths.
            if (playerMode && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PlayerInstallPolicy.MarkerName)))
                settings.ClientFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            Title = playerMode ? "PriveDor — Player Launcher" : "PriveDor — Launcher Lab 0.2";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            Foreground = Brush("#EDF4FF");
            UseLayoutRounding = true;
            var assetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "launcher-skin-v1.png");
            skin = new BitmapImage(); skin.BeginInit();
            // The embedded skin wins over the loose asset file; OnLoad caching decodes during
            // EndInit, which lets the resource stream be disposed right after, and Freeze makes
            // the bitmap shareable across renders.
            var embedded = typeof(LauncherWindow).Assembly.GetManifestResourceStream("PriveDor.Skin");
            if (embedded != null) skin.StreamSource = embedded; else skin.UriSource = new Uri(assetPath);
            skin.CacheOption = BitmapCacheOption.OnLoad; skin.EndInit();
            if (embedded != null) embedded.Dispose();
            skin.Freeze();
            // Layout coordinates assume the design size, so a skin of any other pixel size is
            // rejected before anything is drawn.
            if (skin.PixelWidth != DesignWidth || skin.PixelHeight != DesignHeight)
                throw new InvalidDataException("Unexpected skin size. Expected 1672 x 941.");
            // One shared button template: a rounded border whose colours change on hover, focus
            // and press, and half-transparent arrow-cursor styling when disabled.
            buttonStyle = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
 <Setter Property='Foreground' Value='#EAF3FF'/><Setter Property='Background' Value='Transparent'/>
 <Setter Property='BorderBrush' Value='Transparent'/><Setter Property='BorderThickness' Value='1'/>
 <Setter Property='Cursor' Value='Hand'/><Setter Property='FontSize' Value='22'/>
 <Setter Property='Padding' Value='8,0'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
 <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
  <Border x:Name='Frame' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='5'>
   <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
  </Border>
  <ControlTemplate.Triggers>
   <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Frame' Property='Background' Value='#703477B2'/><Setter TargetName='Frame' Property='BorderBrush' Value='#8CD9FF'/></Trigger>
   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#C1EAFF'/></Trigger>
   <Trigger Property='IsPressed' Value='True'><Setter TargetName='Frame' Property='Background' Value='#C0133C72'/></Trigger>
   <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/><Setter Property='Cursor' Value='Arrow'/></Trigger>
  </ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
</Style>");
            // Uniform stretch keeps the design aspect ratio, and ApplySize sets a window size with
            // that same ratio, so the canvas fills the window without bars.
            Content = new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
            ApplySize();
            timer.Tick += (s, e) => RefreshProgress();
            // Closing during a run is vetoed and turned into a cancel request; the run's
            // completion path later calls Close once work is null, when this handler lets it
            // through.
            Closing += (s, e) => { if (work != null) { e.Cancel = true; RequestClose(); } };
            // On close the timer stops, any launcher check is cancelled and settings are written
            // one last time.
            Closed += (s, e) => { timer.Stop(); if (launcherCheck != null) launcherCheck.Cancel(); SaveSettings(); };
            Loaded += (s, e) =>
            {
                // Player mode with a known folder inspects the client on start. The launcher check
                // then runs alongside it, because CheckLauncherUpdate does not look at work.
                if (playerMode && !string.IsNullOrWhiteSpace(settings.ClientFolder)) StartPlayerWork("inspect");
                if (playerMode) { CheckLauncherUpdate(); return; }
                // In lab mode a leftover transaction.json under lab/client/.ky-update triggers a
                // verify run at startup instead of waiting for the user.
                if (!playerMode && File.Exists(Path.Combine(labRoot, "client", ".ky-update", "transaction.json")))
                    StartWork(false);
            };
            // Health is reported only after the first frame has rendered, so a self-update is
            // confirmed only when the new build can draw its window. Failures become status text
            // instead of exceptions, kept apart so that the launcher check does not overwrite them.
            ContentRendered += (s, e) =>
            {
                if (!playerMode) return;
                try
                {
                    if (healthJob != null) LauncherSelfUpdate.MarkHealthy(typeof(Program).Assembly.Location, healthJob, healthToken, LauncherSelfUpdate.EmbeddedKey());
                    else LauncherSelfUpdate.RecoverRendered(typeof(Program).Assembly.Location, LauncherSelfUpdate.EmbeddedKey());
                }
                catch (Exception ex) { recoveryStatus = T("Відновлення лаунчера: ", "Восстановление лаунчера: ") + ex.Message + " · "; }
            };
            // Escape only closes an open modal layer; with no modal it is left unhandled.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && modalLayer != null) { CloseModal(); e.Handled = true; } };
            // The first Render creates the footer controls; RefreshProgress does nothing before
            // that because progressText is still null.
            Render();
            ready = true;
        }
        /// <summary>
        /// Fits the window to the work area, keeps the design aspect ratio and caps the width at
        /// 1340 (standard) or 1100 (compact), never below 500. Example: a 1920×1040 work area gives
        /// byHeight = 1000×1672/941 ≈ 1776.8, capped to 1340, so Height = 1340×941/1672 ≈ 754.2.
        /// </summary>
        private void ApplySize()
        {
            var usable = SystemParameters.WorkArea;
            // Width allowed by the height after a 40-pixel margin. On a 1366×728 work area this is
            // 688×1672/941 ≈ 1222.5, which is below both the 1326 width limit and the 1340 cap and
            // so becomes the width.
            double byHeight = (SystemParameters.WorkArea.Height - 40) * DesignWidth / DesignHeight;
            Width = Math.Max(500, Math.Min(settings.WindowSize == "compact" ? 1100 : 1340,
                Math.Min(usable.Width - 40, byHeight)));
            Height = Width * DesignHeight / DesignWidth;
            // Re-centring is skipped during construction, where WindowStartupLocation.CenterScreen
            // already handles placement.
            if (ready)
            {
                Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - Width) / 2;
                Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - Height) / 2;
            }
        }
        private void SaveSettings()
        {
            // The folder is created first because the player-mode path under local app data may
            // not exist yet; IO and access errors are swallowed, and other exception types still
            // propagate.
            try { Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)); settings.Save(settingsPath); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Central placement helper: sets the size, sets absolute canvas coordinates in design
        /// pixels and adds the element to the given layer.
        /// </summary>
        private static void Put(Canvas parent, FrameworkElement element, double x, double y, double width, double height)
        {
            element.Width = width; element.Height = height;
            Canvas.SetLeft(element, x); Canvas.SetTop(element, y);
            parent.Children.Add(element);
        }

        /// <summary>
        /// Text wraps inside the box and trims with an ellipsis when it overflows the height;
        /// ClipToBounds stops large glyphs from drawing outside the design rectangle.
        /// </summary>
        private TextBlock Text(Canvas parent, string value, double x, double y, double w, double h, double size, string color, bool bold)
        {
            var t = new TextBlock { Text = value, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, ClipToBounds = true };
            Put(parent, t, x, y, w, h); return t;
        }

        /// <summary>
        /// Sets both the automation id and the automation name so UI automation can find each
        /// button; the returned button is often restyled by the caller.
        /// </summary>
        private Button ButtonAt(Canvas parent, string label, string id, double x, double y, double w, double h, Action action)
        {
            var b = new Button { Content = label, Style = buttonStyle, HorizontalContentAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetAutomationId(b, id); AutomationProperties.SetName(b, label);
            b.Click += (s, e) => action();
            Put(parent, b, x, y, w, h); return b;
        }

        private void Panel(Canvas parent, double x, double y, double w, double h, string color)
        {
            Put(parent, new Border { Background = Brush(color), CornerRadius = new CornerRadius(4) }, x, y, w, h);
        }

        /// <summary>
        /// Pages are plain strings and switching one rebuilds the whole canvas, which also drops
        /// any open modal.
        /// </summary>
        private void ChangePage(string selected)
        {
            page = selected;
            Render();
        }

        /// <summary>
        /// Rebuilds everything from scratch: the skin image first so later children draw above it,
        /// then the header, navigation, page content, sidebar and footer. Footer runs last, so the
        /// progress controls are recreated and immediately refreshed from the current state.
        /// </summary>
        private void Render()
        {
            canvas.Children.Clear();
            // Clearing the children also removed the old modal layer, so the reference is reset to
            // match; callers that want a modal to survive must re-add it.
            modalLayer = null;
            Put(canvas, new Image { Source = skin, Stretch = Stretch.Fill, IsHitTestVisible = false }, 0, 0, DesignWidth, DesignHeight);
            var dragArea = new Border { Background = Brushes.Transparent, Cursor = Cursors.SizeAll,
                ToolTip = T("Перетягнути вікно", "Перетащить окно") };
            // DragMove throws InvalidOperationException when the left button is no longer down, so
            // that case is ignored instead of crashing the window.
            dragArea.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch (InvalidOperationException) { } };
            Put(canvas, dragArea, 290, 10, 720, 240);

            Text(canvas, playerMode ? "v" + LauncherBuild.Version : "● LAB 0.2", 1047, 201, 155, 30, 19, "#EBCE92", true);
            ButtonAt(canvas, playerMode ? T("КЛІЄНТ", "КЛИЕНТ") : "ТЕСТ", "server", 1207, 195, 97, 38,
                () => { if (playerMode) ChangePage("about"); else Info(T("Ізольований тест", "Изолированный тест"), T("Оновлення справжні, але лише для синтетичних файлів у папці lab/client. Джерело — локальна папка lab/feed. Сервер гри не підключений.", "Обновления настоящие, но только для синтетических файлов в папке lab/client. Источник — локальная папка lab/feed. Игровой сервер не подключён.")); }).FontSize = 19;
            // Toggles strictly between UA and RU, saves, and re-renders so every T call picks the
            // new language.
            ButtonAt(canvas, settings.Language, "language", 1343, 195, 65, 38, () => { settings.Language = settings.Language == "UA" ? "RU" : "UA"; SaveSettings(); Render(); }).FontSize = 19;
            ButtonAt(canvas, "⚙", "header-settings", 1445, 193, 45, 42, () => ChangePage("settings")).FontSize = 28;
            ButtonAt(canvas, "−", "minimize", 1500, 193, 45, 42, () => WindowState = WindowState.Minimized).FontSize = 30;
            ButtonAt(canvas, "×", "close", 1555, 193, 45, 42, RequestClose).FontSize = 31;

            Nav("⌂", T("Головна", "Главная"), "home", 257);
            Nav("⚙", T("Налаштування", "Настройки"), "settings", 367);
            Nav("◇", playerMode ? T("Клієнт", "Клиент") : T("Про проєкт", "О проекте"), "about", 422);
            Text(canvas, T("СПІЛЬНОТА", "СООБЩЕСТВО"), 113, 496, 150, 28, 17, "#99AFC8", true);
            Link("Telegram", 542); Link("Discord", 598); Link(T("Сайт", "Сайт"), 654);
            Text(canvas, playerMode ? "Player\nClient" : T("Тестова\nпапка", "Тестовая\nпапка"), 137, 726, 125, 65, 20, "#8DA2BA", false);

            // Page content goes into its own layer at (297,258), so page methods use coordinates
            // local to an 841×484 area.
            pageLayer = new Canvas();
            Put(canvas, pageLayer, 297, 258, 841, 484);
            // Any page value other than "home" or "settings" falls through to AboutPage, which
            // itself branches to the client page in player mode.
            if (page == "home") Home();
            else if (page == "settings") SettingsPage();
            else AboutPage();
            ReservedSidebar();
            Footer();
        }

        private void Nav(string icon, string label, string selected, double y)
        {
            var b = ButtonAt(canvas, icon + "   " + label, "nav-" + selected, 81, y, 188, 49, () => ChangePage(selected));
            // The settings label is longer, so it gets a smaller font to fit the fixed 188-pixel
            // button; the current page is marked with a filled background and a bright border.
            b.FontSize = selected == "settings" ? 18 : 23; b.HorizontalContentAlignment = HorizontalAlignment.Left;
            if (page == selected) { b.Background = Brush("#B0184E96"); b.BorderBrush = Brush("#68BEF5"); }
        }

        private void Link(string label, double y)
        {
            var b = ButtonAt(
                canvas, label + "  ↗", "link-" + label, 112, y, 151, 43,
                () => Info(label, T("Посилання додамо перед тестуванням. У макеті немає вигаданих адрес або переходів на сторонні сайти.", "Ссылку добавим перед тестированием. В макете нет выдуманных адресов или переходов на сторонние сайты."))
            );
            b.HorizontalContentAlignment = HorizontalAlignment.Left; b.FontSize = 22;
        }

        private void Home()
        {
            // Horizontal gradient (angle 0) from a mostly opaque dark blue on the left to
            // transparent on the right, darkening the skin behind the headline; it ignores hit
            // testing so clicks pass through.
            var shade = new Border
            {
                Background = new LinearGradientBrush(Color.FromArgb(205, 3, 12, 28), Colors.Transparent, 0),
                IsHitTestVisible = false
            };
            Put(pageLayer, shade, 0, 0, 610, 484);
            Text(pageLayer, "PROJECT PRIVEDOR", 40, 53, 610, 35, 20, "#B4DDFF", true);
            var title = Text(pageLayer, T("Нові\nгоризонти", "Новые\nгоризонты"), 38, 104, 590, 164, 67, "#F2F5FC", false);
            title.FontFamily = new System.Windows.Media.FontFamily("Georgia"); title.LineHeight = 74;
            title.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 2, Opacity = 0.85 };
            Text(pageLayer, T("Знайомий світ.\nНаша нова історія.", "Знакомый мир.\nНаша новая история."), 43, 276, 450, 74, 28, "#D4E5F7", false);
            var learn = ButtonAt(pageLayer, T("ДІЗНАТИСЯ БІЛЬШЕ  →", "УЗНАТЬ БОЛЬШЕ  →"), "learn-more", 43, 369, 320, 55, () => ChangePage("about"));
            learn.Background = Brush("#E0091D34"); learn.BorderBrush = Brush("#B49365"); learn.FontSize = 22;
            Text(pageLayer, playerMode ? T("ВСТАНОВЛЕННЯ · ОНОВЛЕННЯ · ПЕРЕВІРКА КЛІЄНТА", "УСТАНОВКА · ОБНОВЛЕНИЕ · ПРОВЕРКА КЛИЕНТА") : T("СПРАВЖНІ ОНОВЛЕННЯ · ЛИШЕ ТЕСТОВІ ФАЙЛИ", "НАСТОЯЩИЕ ОБНОВЛЕНИЯ · ТОЛЬКО ТЕСТОВЫЕ ФАЙЛЫ"), 43, 448, 765, 24, 15, "#C3D8ED", false);
        }

        private string[] Titles() { return new[] { T("Новий лаунчер", "Новый лаунчер"), T("Світ PriveDor", "Мир PriveDor"), T("Перший бета-тест", "Первый бета-тест"), T("Щоденник розробки", "Дневник разработки") }; }
        /// <summary>
        /// Draws a plain dark panel over the right-hand sidebar region of the skin, with automation
        /// id "reserved-sidebar".
        /// </summary>
        private void ReservedSidebar()
        {
            var shelf = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(5, 19, 35), Color.FromRgb(3, 15, 29), 90),
                IsHitTestVisible = false
            };
            var openings = new GeometryGroup();
            // Both ellipses are centred at x=466, just past the 458-pixel panel width, so the
            // excluded shapes cut half-round notches into the top-right and bottom-right corners
            // (x 435–458).
            openings.Children.Add(new EllipseGeometry(new System.Windows.Point(466, 7), 31, 27));
            openings.Children.Add(new EllipseGeometry(new System.Windows.Point(466, 448), 31, 27));
            shelf.Clip = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, 458, 446)),
                openings
            );
            AutomationProperties.SetAutomationId(shelf, "reserved-sidebar");
            Put(canvas, shelf, 1160, 298, 458, 446);
        }
        private string[] Summaries() { return new[] { T("Твоє оформлення стало живим інтерфейсом.", "Твоё оформление стало живым интерфейсом."), T("Знайомий світ із нашими змінами.", "Знакомый мир с нашими изменениями."), T("Дату та умови повідомимо пізніше.", "Дату и условия сообщим позже."), T("Анімації, персонажі та експерименти.", "Анимации, персонажи и эксперименты.") }; }
        private string[] Articles() { return new[] { playerMode ? T("Обери порожню папку та адресу завантаження. Лаунчер встановить клієнт, перевірить підписи й файли та запропонує запуск.\n\nОновлення зберігають твої налаштування. Після обриву завантаження можна продовжити.", "Выбери пустую папку и адрес загрузки. Лаунчер установит клиент, проверит подписи и файлы и предложит запуск.\n\nОбновления сохраняют твои настройки. После обрыва загрузку можно продолжить.") : T("Ізольована лабораторія оновлень; змінюється лише lab/client.", "Изолированная лаборатория обновлений; меняется только lab/client."), T("Ми зберігаємо атмосферу знайомого світу та поступово додаємо власні ідеї. Ця картка показує, як виглядатимуть новини.\n\nУсі матеріали тут локальні. Це не публікація і не оголошення відкриття сервера.", "Мы сохраняем атмосферу знакомого мира и постепенно добавляем собственные идеи. Эта карточка показывает, как будут выглядеть новости.\n\nВсе материалы здесь локальные. Это не публикация и не объявление открытия сервера."), T("Відкритий тест ще не оголошено. Спочатку підготуємо збірку, реєстрацію, оновлення та резервні копії.\n\nДата, адреса сервера та кількість гравців у макеті не вигадуються.", "Открытый тест ещё не объявлен. Сначала подготовим сборку, регистрацию, обновления и резервные копии.\n\nДата, адрес сервера и количество игроков в макете не выдумываются."), T("Тут зможуть з'являтися короткі звіти про роботу над Єгерем, редакторами та фізикою тканин.\n\nЗараз це приклад оформлення. Публікацію справжніх записів підключимо окремо.", "Здесь смогут появляться короткие отчёты о работе над Егерем, редакторами и физикой тканей.\n\nСейчас это пример оформления. Публикацию настоящих записей подключим отдельно.") }; }
        private void NewsSidebar()
        {
            Text(canvas, T("НОВИНИ", "НОВОСТИ"), 1172, 264, 220, 33, 26, "#F0F3F9", true);
            ButtonAt(canvas, T("Усі →", "Все →"), "all-news", 1512, 257, 93, 39, () => ChangePage("news")).FontSize = 20;
            string[] titles = Titles();
            string[] summaries = Summaries();
            double[] tops = { 300, 423, 540, 645 };
            for (int i = 0; i < 4; i++)
            {
                int index = i;
                double y = tops[i];
                Text(canvas, T("ПРИКЛАД НОВИНИ", "ПРИМЕР НОВОСТИ"), 1337, y + 8, 264, 23, 14, "#8DA8C2", false);
                Text(canvas, titles[i], 1337, y + 31, 266, 31, 22, "#F1F6FF", true);
                Text(canvas, summaries[i], 1337, y + 63, 264, i < 2 ? 46 : 29, 18, "#B7CADF", false);
                ButtonAt(canvas, "", "news-card-" + i, 1165, y + 2, 450, i < 2 ? 113 : 99,
                    () => Info(Titles()[index], Articles()[index]));
            }
        }

        /// <summary>
        /// Shared heading for full pages: an opaque backdrop over the whole page layer, then
        /// eyebrow, title and description text at fixed rows.
        /// </summary>
        private void PageHeading(string eyebrow, string title, string description)
        {
            Panel(pageLayer, 0, 0, 841, 484, "#F208172A");
            Text(pageLayer, eyebrow, 38, 31, 760, 28, 18, "#87BCE8", true);
            Text(pageLayer, title, 36, 71, 770, 60, 41, "#F0F5FF", true);
            Text(pageLayer, description, 38, 140, 760, 62, 23, "#B7CAE0", false);
        }

        private void NewsPage()
        {
            PageHeading(T("СТРІЧКА ПРОЄКТУ", "ЛЕНТА ПРОЕКТА"), T("Новини та оновлення", "Новости и обновления"), T("Локальні приклади карток. Обери запис, щоб прочитати.", "Локальные примеры карточек. Выбери запись, чтобы прочитать."));
            var names = Titles();
            for (int i = 0; i < 4; i++)
            {
                int index = i;
                var b = ButtonAt(pageLayer, (i + 1).ToString("00") + "    " + names[i] + "    →", "article-" + i, 38, 206 + i * 61, 760, 51,
                    () => Info(Titles()[index], Articles()[index]));
                b.HorizontalContentAlignment = HorizontalAlignment.Left; b.BorderBrush = Brush("#304B69"); b.Background = Brush("#8012253D");
            }
        }

        /// <summary>
        /// Each choice saves immediately and re-renders so the selected highlight moves.
        /// Window-size choices call ApplySize before rendering so the window resizes at once.
        /// </summary>
        private void SettingsPage()
        {
            PageHeading(T("ТІЛЬКИ ЦЕ ВІКНО", "ТОЛЬКО ЭТО ОКНО"), T("Налаштування лаунчера", "Настройки лаунчера"),
                T("Зберігаються окремо. Налаштування гри не змінюються.", "Сохраняются отдельно. Настройки игры не изменяются."));

            Text(pageLayer, T("Мова інтерфейсу", "Язык интерфейса"), 38, 218, 330, 38, 23, "#DCE9F8", false);
            SettingButton("Українська", "settings-ua", 390, 211, 190, settings.Language == "UA", () => { settings.Language = "UA"; SaveSettings(); Render(); });
            SettingButton("Русский", "settings-ru", 595, 211, 190, settings.Language == "RU", () => { settings.Language = "RU"; SaveSettings(); Render(); });

            Text(pageLayer, T("Розмір вікна", "Размер окна"), 38, 284, 330, 38, 23, "#DCE9F8", false);
            SettingButton(T("Компактний", "Компактный"), "size-compact", 390, 277, 190, settings.WindowSize == "compact", () => { settings.WindowSize = "compact"; ApplySize(); SaveSettings(); Render(); });
            SettingButton(T("Стандартний", "Стандартный"), "size-standard", 595, 277, 190, settings.WindowSize == "standard", () => { settings.WindowSize = "standard"; ApplySize(); SaveSettings(); Render(); });

            Text(pageLayer, T("Плавність прогресу", "Плавность прогресса"), 38, 350, 330, 38, 23, "#DCE9F8", false);
            // A single toggle button: it shows the current mode and counts as "selected" when
            // animation is on.
            SettingButton(settings.ReducedMotion ? T("Без анімації", "Без анимации") : T("Плавна", "Плавная"), "motion", 390, 343, 395, !settings.ReducedMotion, () => { settings.ReducedMotion = !settings.ReducedMotion; SaveSettings(); Render(); });

            // Player mode offers the install dialog here; lab mode only shows a note instead.
            if (playerMode) SettingButton(T("Папка клієнта та завантаження…", "Папка клиента и загрузка…"), "install-options", 38, 414, 747, false, ShowInstallOptions);
            else Text(pageLayer, T("Зміни зберігаються автоматично поруч із макетом.", "Изменения сохраняются автоматически рядом с макетом."), 38, 429, 760, 30, 19, "#8BA4BE", false);
        }

        private void SettingButton(string label, string id, double x, double y, double w, bool selected, Action action)
        {
            var b = ButtonAt(pageLayer, label, id, x, y, w, 49, action);
            b.Background = Brush(selected ? "#BD174985" : "#60102138");
            b.BorderBrush = Brush(selected ? "#73BCF5" : "#38526D");
            b.FontSize = 21;
        }

        /// <summary>
        /// Lab mode shows a static description; player mode delegates to PlayerPage with client and
        /// launcher state.
        /// </summary>
        private void AboutPage()
        {
            if (playerMode) { PlayerPage(); return; }
            PageHeading("PROJECT PRIVEDOR", T("Знайомий світ. Новий погляд.", "Знакомый мир. Новый взгляд."), T("Власний лаунчер у стилі нашого проєкту.", "Собственный лаунчер в стиле нашего проекта."));
            Text(pageLayer, T("01   Оформлення та зручність", "01   Оформление и удобство"), 38, 218, 760, 39, 27, "#E8F3FF", true);
            Text(pageLayer, T("Кнопки, мови та справжній прогрес операцій.", "Кнопки, языки и настоящий прогресс операций."), 38, 265, 760, 38, 23, "#B7CAE0", false);
            Text(pageLayer, T("02   Надійні оновлення", "02   Надёжные обновления"), 38, 322, 760, 39, 27, "#E8F3FF", true);
            Text(pageLayer, T("Натисни «Перевірка», потім «Оновити», потім знову перевір.\nЗмінюється лише lab/client. Гра та сервер не зачіпаються.", "Нажми «Проверка», затем «Обновить», затем снова проверь.\nМеняется только lab/client. Игра и сервер не затрагиваются."), 38, 367, 760, 82, 23, "#B7CAE0", false);
        }

        private void PlayerPage()
        {
            PageHeading("PRIVEDOR", T("Клієнт та оновлення", "Клиент и обновления"), T("Гра і лаунчер оновлюються незалежно. Налаштування та скриншоти зберігаються.", "Игра и лаунчер обновляются независимо. Настройки и скриншоты сохраняются."));
            // Revision is appended only when a release was read back after a successful player
            // run.
            Text(pageLayer, T("Клієнт: ", "Клиент: ") + TargetLabel() + (installedRelease == null ? "" : " · rev " + installedRelease.Sequence), 38, 207, 770, 34, 22, "#EDF5FF", true);
            Text(pageLayer, settings.ClientFolder, 38, 249, 760, 46, 18, "#BED3E9", false);
            SettingButton(T("Папка клієнта / адреса завантаження…", "Папка клиента / адрес загрузки…"), "client-folder", 38, 300, 747, false, ShowInstallOptions);
            // recoveryStatus already ends in " · " when set, so the two statuses join without an
            // extra separator.
            Text(pageLayer, T("Лаунчер: ", "Лаунчер: ") + LauncherBuild.Version + " · " + recoveryStatus + launcherStatus, 38, 363, 760, 48, 19, "#E5C594", false);
            // The same button first runs a check and, once launcherUpdate holds a release, applies
            // it.
            var b = ButtonAt(pageLayer, launcherUpdate == null ? T("Перевірити лаунчер", "Проверить лаунчер") : T("Оновити лаунчер до ", "Обновить лаунчер до ") + launcherUpdate.Version, "launcher-update", 38, 421, 747, 46,
                () => { if (launcherUpdate == null) CheckLauncherUpdate(); else ApplyLauncherUpdate(); });
            b.FontSize = 21; b.Background = Brush("#60102138"); b.BorderBrush = Brush("#38526D");
            // Disabled while any operation or launcher check runs, so a self-update cannot start
            // over client work.
            b.IsEnabled = work == null && launcherCheck == null;
        }

        /// <summary>
        /// Builds a self-updater bound to the running executable, the embedded key and this build's
        /// sequence and version; progress may be null when no reporting is wanted.
        /// </summary>
        private LauncherSelfUpdate SelfUpdater(Action<UpdateProgress> progress)
        {
            return new LauncherSelfUpdate(typeof(Program).Assembly.Location, LauncherSelfUpdate.EmbeddedKey(), LauncherBuild.Sequence, LauncherBuild.Version, progress);
        }
        private async void CheckLauncherUpdate()
        {
            // Runs only in player mode, only once at a time and only when the channel defines a
            // launcher feed.
            if (!playerMode || launcherCheck != null || string.IsNullOrWhiteSpace(channel.LauncherFeedUrl)) return;
            var control = new WorkControl();
            launcherCheck = control;
            launcherStatus = T("перевіряю…", "проверяю…");
            // The check runs on the thread pool. A null result means nothing newer, and any
            // exception, cancellation included, becomes a status line instead of blocking play.
            try { launcherUpdate = await Task.Factory.StartNew(() => SelfUpdater(null).Check(new HttpFeed(new Uri(channel.LauncherFeedUrl)), control)); launcherStatus = launcherUpdate == null ? T("актуальна версія", "актуальная версия") : T("доступна ", "доступна ") + launcherUpdate.Version; }
            catch (Exception) { launcherStatus = T("канал недоступний · гра не блокується", "канал недоступен · игра не блокируется"); }
            // An open dialog is put back after the rerender, so its typed values are kept.
            finally { launcherCheck = null; control.Dispose(); if (IsLoaded && page == "about") { var open = modalLayer; Render(); if (open != null) canvas.Children.Add(modalLayer = open); } }
        }
        /// <summary>
        /// Downloads and stages a launcher update, then starts a helper process to replace this
        /// executable; refuses to run over client work or a pending check.
        /// </summary>
        private async void ApplyLauncherUpdate()
        {
            if (work != null || launcherCheck != null) return;
            var control = new WorkControl(); work = control;
            bool helperStarted = false;
            // latest is seeded so the footer shows the launcher-manifest stage before the first
            // progress callback arrives.
            outcome = "running"; latest = new UpdateProgress { Stage = "launcher-manifest", Detail = "" };
            timer.Start(); Render();
            string jobPath;
            try
            {
                // Prepare runs off the UI thread and returns a job path; its progress updates go
                // into latest for the timer to display.
                jobPath = await Task.Factory.StartNew(() => SelfUpdater(p => latest = p).Prepare(new HttpFeed(new Uri(channel.LauncherFeedUrl)), control));
                // The control is consulted once more before the helper starts, so a cancel pressed
                // late in preparation is still honoured.
                control.Check();
                // The handle from StartHelper is disposed at once; helperStarted becomes true only
                // if StartHelper returned without throwing.
                using (SelfUpdater(null).StartHelper(jobPath)) helperStarted = true;
            }
            catch (OperationCanceledException) { outcome = "cancelled"; }
            catch (Exception ex) { outcome = "error"; resultDetail = ex.Message; }
            finally { timer.Stop(); work = null; control.Dispose(); }
            // Close once the helper has started; Closing no longer cancels because work was
            // cleared in finally, so the window exits and leaves the replacement to the helper. A
            // close requested during the run also happens here, unless an error is shown.
            if (helperStarted) Close();
            else { Render(); if (outcome == "error") { closeAfterWork = false; Info(T("Оновлення лаунчера", "Обновление лаунчера"), resultDetail); } else if (closeAfterWork) Close(); }
        }
        /// <summary>
        /// Build label of the installed client, or the not-installed text when no release has been
        /// read yet.
        /// </summary>
        private string TargetLabel()
        {
            return installedRelease == null ? T("не встановлено", "не установлено") : installedRelease.Build;
        }

        /// <summary>
        /// Recreates the footer on each Render, so these fields always point at the current
        /// controls; the fill bar starts at zero width and grows up to 802 pixels.
        /// </summary>
        private void Footer()
        {
            progressText = Text(canvas, "", 327, 778, 610, 35, 23, "#DFEDFF", true);
            progressPercent = Text(canvas, "", 1066, 778, 70, 35, 23, "#DFEDFF", true);
            progressPercent.TextAlignment = TextAlignment.Right;
            progressFill = new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = new LinearGradientBrush(Brush("#1173C9").Color, Brush("#67DDF7").Color, 0),
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(26, 149, 255),
                    BlurRadius = 13,
                    ShadowDepth = 0,
                    Opacity = 0.7
                }
            };
            Put(canvas, progressFill, 328, 820, 0, 14);
            footerDetail = Text(canvas, "", 328, 848, 800, 31, 18, "#AABFD6", false);
            // Pause and cancel refresh at once instead of waiting for the next 110 ms tick, so the
            // icon and enabled state respond immediately.
            pause = ButtonAt(canvas, "Ⅱ", "pause", 939, 777, 46, 35, () => { if (work != null) work.TogglePause(); RefreshProgress(); });
            cancel = ButtonAt(canvas, "×", "cancel", 995, 777, 46, 35, () => { if (work != null) work.Cancel(); RefreshProgress(); });
            play = ButtonAt(canvas, T("ГРАТИ", "ИГРАТЬ"), "play", 1221, 778, 374, 65, () => {
                // Play picks the next player step: launch when verified, adopt when a prepared
                // package is present but not yet attached, otherwise a full install or repair.
                if (playerMode) StartPlayerWork(playerReady ? "launch" : CanAttachClient() ? "adopt" : "update");
                else Info(T("Запуск гри", "Запуск игры"), T("Ця збірка перевіряє ядро оновлень лише на тестових даних. Запуск справжнього клієнта ще не підключений.\n\nАдмін-клієнт і сервер залишаються без змін.", "Эта сборка проверяет ядро обновлений только на тестовых данных. Запуск настоящего клиента ещё не подключён.\n\nАдмин-клиент и сервер остаются без изменений."));
            });
            play.FontSize = 36;
            play.FontFamily = new System.Windows.Media.FontFamily("Georgia"); play.FontWeight = FontWeights.Bold;
            // Update installs in both modes; verify only checks. Lab mode passes the install flag
            // to StartWork.
            update = ButtonAt(canvas, T("↻  ОНОВИТИ", "↻  ОБНОВИТЬ"), "update", 1208, 861, 184, 37, () => { if (playerMode) StartPlayerWork("update"); else StartWork(true); });
            verify = ButtonAt(canvas, T("✓  ПЕРЕВІРКА", "✓  ПРОВЕРКА"), "verify", 1407, 861, 201, 37, () => { if (playerMode) StartPlayerWork("verify"); else StartWork(false); });
            update.FontSize = verify.FontSize = 20;
            update.ToolTip = T("Встановити підписане тестове оновлення у lab/client", "Установить подписанное тестовое обновление в lab/client");
            verify.ToolTip = T("Перевірити SHA-256 файлів у lab/client", "Проверить SHA-256 файлов в lab/client");
            if (playerMode)
            {
                update.ToolTip = T("Встановити оновлення або відновити пошкоджені файли", "Установить обновление или восстановить повреждённые файлы");
                verify.ToolTip = T("Повна перевірка встановленого клієнта за підписаним списком", "Полная проверка установленного клиента по подписанному списку");
                play.ToolTip = T("Запустити звичайний клієнт; сервер не запускається", "Запустить обычный клиент; сервер не запускается");
            }
            RefreshProgress();
        }

        /// <summary>
        /// Runs one client operation ("inspect", "verify", "update", "adopt" or "launch") on a
        /// background task and maps its result to outcome. A missing folder, or a missing feed URL
        /// for "update", opens the install dialog instead.
        /// </summary>
        private async void StartPlayerWork(string operation)
        {
            if (work != null) return;
            if (string.IsNullOrWhiteSpace(settings.ClientFolder) || (operation == "update" && string.IsNullOrWhiteSpace(settings.FeedUrl)))
            {
                ShowInstallOptions(); return;
            }
            var control = new WorkControl(); work = control;
            // The stage is seeded as a launch or verify check so the footer shows the right label
            // before DistributionClient reports anything.
            outcome = "running"; latest = new UpdateProgress { Stage = operation == "launch" ? "client-launch" : "client-verify", Detail = "", Total = 0 };
            // Readiness is cleared up front, so Play cannot launch until this run confirms the
            // client again, and the transfer-speed baseline is reset.
            resultDetail = ""; transferStarted = DateTime.MinValue; playerReady = false;
            timer.Start(); RefreshProgress();
            try
            {
                int verifiedChanges = await Task.Factory.StartNew(() =>
                {
                    // A fresh client object is built for each run with the current folder, and its
                    // progress goes straight into latest.
                    distribution = new DistributionClient(settings.ClientFolder, DistributionClient.PublicKey(), p => latest = p);
                    if (operation == "launch") { distribution.Launch(control); return 0; }
                    if (operation == "adopt") distribution.Attach(settings.FeedUrl, control);
                    if (operation == "update") distribution.Install(settings.FeedUrl, control);
                    // Adopt and update fall through to a verify pass after their own step; false
                    // is passed only for a plain "verify" run. The returned count is the number of
                    // files still needing repair, or negative when nothing is installed.
                    int remaining = distribution.Verify(control, operation != "verify");
                    installedRelease = distribution.Installed();
                    return remaining;
                });
                // Example: inspect returning 0 gives "client-ready" and enables Play, verify
                // returning 0 gives "client-valid", 3 gives "client-changed" with "…: 3", and -1
                // gives "not-installed". A launch run returns 0 as well, but its outcome is
                // "client-started".
                playerReady = verifiedChanges == 0;
                outcome = operation == "launch" ? "client-started"
                    : verifiedChanges == 0 ? operation == "verify" ? "client-valid" : "client-ready"
                    : verifiedChanges < 0 ? "not-installed" : "client-changed";
                resultDetail = verifiedChanges < 0 ? T("Натисни «Встановити»", "Нажми «Установить»") : T("Потребують відновлення: ", "Требуют восстановления: ") + verifiedChanges;
            }
            catch (OperationCanceledException) { outcome = "cancelled"; }
            catch (Exception ex)
            {
                playerReady = false;
                // An exception thrown after the user asked to cancel counts as a cancel, not an
                // error.
                outcome = control.Token.IsCancellationRequested ? "cancelled" : "error"; resultDetail = ex.Message;
                // Full exception text is appended to player-launcher.log beside the settings file;
                // any failure while logging is ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)); File.AppendAllText(Path.Combine(Path.GetDirectoryName(settingsPath), "player-launcher.log"), DateTime.UtcNow.ToString("o") + "\n" + ex + "\n"); } catch { }
            }
            finally { timer.Stop(); work = null; control.Dispose(); Render(); }
            // As with the launcher update, an error dialog cancels a pending close so the message
            // is not lost.
            if (outcome == "error") { closeAfterWork = false; Info(T("Операцію зупинено", "Операция остановлена"), T("Завантажені частини та журнал відновлення збережено. Можна повторити спробу.\n\n", "Загруженные части и журнал восстановления сохранены. Можно повторить попытку.\n\n") + resultDetail); }
            else if (closeAfterWork) Close();
        }
        /// <summary>
        /// Lab-only run: verifies or applies the lab feed into lab/client using the public key
        /// embedded as a resource.
        /// </summary>
        private async void StartWork(bool install)
        {
            if (work != null) return;
            var control = new WorkControl();
            work = control; outcome = "running"; latest = null; resultDetail = "";
            timer.Start(); RefreshProgress();
            try
            {
                int remaining = await Task.Factory.StartNew(() =>
                {
                    // Without the embedded key the run fails with InvalidDataException, which
                    // reaches the error path and the log.
                    string publicKey; using (var stream = typeof(LauncherWindow).Assembly.GetManifestResourceStream("PriveDor.LabKey"))
                    { if (stream == null) throw new InvalidDataException("Embedded lab public key is missing."); using (var reader = new StreamReader(stream)) publicKey = reader.ReadToEnd(); }
                    using (var engine = new UpdateEngine(Path.Combine(labRoot, "client"), publicKey, p => latest = p))
                    {
                        var feed = new LocalFeed(Path.Combine(labRoot, "feed"));
                        // Both calls return an int: for Apply it is shown as the number of updated
                        // files, for Verify it is the number of files needing an update.
                        return install ? engine.Apply(feed, control) : engine.Verify(feed, control);
                    }
                });
                // resultDetail keeps the count as text for the footer; a verify with a non-zero
                // count becomes "repair".
                outcome = install ? "installed" : remaining == 0 ? "valid" : "repair"; resultDetail = remaining.ToString();
            }
            catch (OperationCanceledException) { outcome = "cancelled"; }
            catch (Exception ex)
            {
                outcome = "error"; resultDetail = ex.Message;
                // The lab log is written next to the executable; logging failures are ignored so
                // the error dialog still appears.
                try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater-lab.log"), DateTime.UtcNow.ToString("o") + "\n" + ex + "\n"); } catch { }
            }
            finally
            {
                timer.Stop(); work = null; control.Dispose(); RefreshProgress();
            }
            if (outcome == "error")
            {
                closeAfterWork = false;
                Info(T("Операцію зупинено", "Операция остановлена"), T("Не продовжую встановлення після помилки. Журнал: updater-lab.log. Резервні копії залишаються в lab/client/.ky-update.\n\n", "Не продолжаю установку после ошибки. Журнал: updater-lab.log. Резервные копии остаются в lab/client/.ky-update.\n\n") + resultDetail);
            }
            else if (closeAfterWork) Close();
        }

        /// <summary>
        /// Maps progress stage keys to localized labels; any unknown or empty stage shows the
        /// generic preparing text.
        /// </summary>
        private string StageName(string stage)
        {
            switch (stage)
            {
                case "manifest": return T("Перевірка підпису", "Проверка подписи");
                case "launcher-manifest": return T("Перевірка оновлення лаунчера", "Проверка обновления лаунчера");
                case "launcher-download": return T("Завантаження лаунчера", "Загрузка лаунчера");
                case "verify": return T("Перевірка файлів", "Проверка файлов");
                case "download": return playerMode ? T("Завантаження клієнта", "Загрузка клиента") : T("Копіювання з тестового джерела", "Копирование из тестового источника");
                case "retry": return T("Відновлення з'єднання", "Восстановление соединения");
                case "install": return T("Встановлення файлів", "Установка файлов");
                case "prepare": return T("Підготовка встановлення", "Подготовка установки");
                case "recover": return T("Відновлення після переривання", "Восстановление после прерывания");
                case "client-verify": return T("Перевірка Player_Client", "Проверка Player_Client");
                case "client-launch": return T("Перевірка перед запуском", "Проверка перед запуском");
                case "cleanup": return T("Клієнт встановлено · очищення кешу", "Клиент установлен · очистка кеша");
                default: return T("Підготовка файлів", "Подготовка файлов");
            }
        }

        /// <summary>
        /// Recomputes the whole footer from work, latest, outcome and settings. It runs on every
        /// timer tick and after each state change, so it must stay cheap and free of side effects
        /// apart from the transfer-speed baseline.
        /// </summary>
        private void RefreshProgress()
        {
            if (progressText == null) return;
            bool active = work != null;
            var p = latest;
            // Start with the idle prompt, then let an active stage or a known outcome replace it;
            // outcomes with no branch keep the idle prompt.
            progressText.Text = playerMode ? T("Обери папку для встановлення", "Выбери папку для установки") : T("Тестові файли готові до перевірки", "Тестовые файлы готовы к проверке");
            // With no progress yet an active run shows the manifest stage; a paused run shows a
            // pause suffix instead of the ellipsis.
            if (active) progressText.Text = StageName(p != null ? p.Stage : "manifest") + (work.Paused ? " · " + T("пауза", "пауза") : "…");
            else if (outcome == "installed") progressText.Text = T("Оновлено файлів: ", "Обновлено файлов: ") + resultDetail;
            else if (outcome == "valid") progressText.Text = T("Усі тестові файли справні", "Все тестовые файлы исправны");
            else if (outcome == "repair") progressText.Text = T("Потребують оновлення: ", "Требуют обновления: ") + resultDetail;
            else if (outcome == "cancelled") progressText.Text = T("Скасовано · можна продовжити", "Отменено · можно продолжить");
            else if (outcome == "error") progressText.Text = T("Помилка · дивись журнал", "Ошибка · смотри журнал");
            else if (outcome == "client-ready") progressText.Text = T("Клієнт готовий до запуску", "Клиент готов к запуску");
            else if (outcome == "client-valid") progressText.Text = T("Усі файли клієнта перевірені", "Все файлы клиента проверены");
            else if (outcome == "client-changed") progressText.Text = T("Потрібне відновлення файлів", "Нужно восстановление файлов");
            else if (outcome == "not-installed") progressText.Text = T("Клієнт ще не встановлено", "Клиент ещё не установлен");
            else if (outcome == "client-started") progressText.Text = T("Player_Client запущено", "Player_Client запущен");
            if (active)
            {
                var control = work;
                // Once cancel is requested the stage label is replaced by a stopping message,
                // since the run may take time to unwind.
                if (control != null && control.Token.IsCancellationRequested) progressText.Text = playerMode ? T("Зупиняю перевірку…", "Останавливаю проверку…") : T("Скасування та відновлення…", "Отмена и восстановление…");
            }
            // Finished outcomes pin the bar at 100%; "not-installed", "cancelled" and "error" are
            // not in this set, so they keep the last reported percent.
            bool finished = outcome == "installed" || outcome == "valid" || outcome == "repair" ||
                outcome.StartsWith("client-");
            int percent = finished ? 100 : (p == null ? 0 : p.Percent);
            // A dash replaces the percent when no progress exists, or when the active stage has no
            // total yet.
            progressPercent.Text = (p == null || (active && p.Total == 0)) && !finished ? "—" : percent + "%";
            // Example: 37% gives 802×37/100 = 296.74 pixels of fill.
            double destination = 802 * percent / 100.0;
            // The 100 ms animation is slightly shorter than the 110 ms tick, so each step ends
            // before the next starts; when idle or with reduced motion the animation is removed so
            // the plain Width assignment takes effect.
            if (!settings.ReducedMotion && active)
                progressFill.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(destination, TimeSpan.FromMilliseconds(100)));
            else { progressFill.BeginAnimation(FrameworkElement.WidthProperty, null); progressFill.Width = destination; }
            footerDetail.Text = T("LAB 0.2 · Лише lab/client · Гра не змінюється", "LAB 0.2 · Только lab/client · Игра не изменяется");
            // Lab detail is shown as a path under lab/client, with MiB counts (1048576 bytes)
            // during the download stage.
            if (active && p != null && p.Detail.Length > 0)
                footerDetail.Text = "lab/client/" + p.Detail + (p.Stage == "download" ? string.Format(" · {0:F1} / {1:F1} MiB", p.Done / 1048576.0, p.Total / 1048576.0) : "");
            if (!active && outcome == "repair")
                footerDetail.Text = T("Натисни «Оновити» для відновлення тестових файлів", "Нажми «Обновить» для восстановления тестовых файлов");
            // Player mode overrides the lab footer text entirely: build label by default, the
            // repair count after "client-changed", and the live detail during a run.
            if (playerMode)
            {
                footerDetail.Text = T("Збірка: ", "Сборка: ") + TargetLabel();
                if (outcome == "client-changed") footerDetail.Text = resultDetail;
                if (active && p != null && p.Detail.Length > 0) footerDetail.Text = p.Detail;
                if (active && p != null && p.Stage == "download")
                {
                    // The first download tick records the start time and bytes, so speed measures
                    // only this run's transfer, including when a resumed download starts above
                    // zero.
                    if (transferStarted == DateTime.MinValue) { transferStarted = DateTime.UtcNow; transferStartBytes = p.Done; }
                    // Elapsed time is floored at one second to avoid huge early speeds. Example:
                    // 300 MiB done from a 100 MiB baseline after 4 s gives 200/4 = 50 MiB/s.
                    double seconds = Math.Max(1, (DateTime.UtcNow - transferStarted).TotalSeconds);
                    double speed = Math.Max(0, p.Done - transferStartBytes) / seconds;
                    footerDetail.Text = string.Format("{0:F2} / {1:F2} GiB · {2:F1} MiB/s", p.Done / 1073741824.0, p.Total / 1073741824.0, speed / 1048576.0);
                }
            }
            pause.Visibility = cancel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            pause.Content = active && work.Paused ? "▶" : "Ⅱ";
            pause.ToolTip = active && work.Paused ? T("Продовжити", "Продолжить") : T("Пауза", "Пауза");
            cancel.ToolTip = T("Скасувати операцію", "Отменить операцию");
            // Pause and cancel are disabled after a cancel request and during the recover stage.
            pause.IsEnabled = cancel.IsEnabled = active && !work.Token.IsCancellationRequested && (p == null || p.Stage != "recover");
            // All three main actions are disabled during any run, since each start method would
            // return early anyway.
            play.IsEnabled = update.IsEnabled = verify.IsEnabled = !active;
            if (playerMode)
            {
                play.IsEnabled = !active;
                // Label mirrors the action chosen in the Play handler, with "install" when nothing
                // is installed and "restore" when an installed client failed its check.
                play.Content = playerReady ? T("ГРАТИ", "ИГРАТЬ") : CanAttachClient() ? T("ПІДКЛЮЧИТИ", "ПОДКЛЮЧИТЬ") : installedRelease == null ? T("ВСТАНОВИТИ", "УСТАНОВИТЬ") : T("ВІДНОВИТИ", "ВОССТАНОВИТЬ");
                // Full verification needs a known installed release, so it stays disabled until a
                // run has read one back.
                verify.IsEnabled = !active && installedRelease != null;
            }
        }


        /// <summary>
        /// True for a folder holding a package-manifest.json but no install marker, that is a
        /// prepared package not yet attached; the Play handler then adopts instead of downloading.
        /// </summary>
        private bool CanAttachClient()
        {
            return !string.IsNullOrWhiteSpace(settings.ClientFolder) &&
                File.Exists(Path.Combine(settings.ClientFolder, "package-manifest.json")) &&
                !File.Exists(Path.Combine(settings.ClientFolder, PlayerInstallPolicy.MarkerName));
        }

        /// <summary>
        /// Opens the install dialog as a modal layer above the canvas; ignored during a run so the
        /// folder cannot change under an operation.
        /// </summary>
        private void ShowInstallOptions()
        {
            if (work != null) return;
            CloseModal();
            modalLayer = new Canvas(); Put(canvas, modalLayer, 0, 0, DesignWidth, DesignHeight);
            Panel(modalLayer, 55, 251, 1570, 648, "#D0020916");
            Panel(modalLayer, 350, 280, 980, 530, "#FC0A1A2D");
            Text(modalLayer, T("Встановлення клієнта", "Установка клиента"), 390, 308, 860, 52, 34, "#EEF6FF", true);
            Text(modalLayer, T("Порожня папка або готовий гравецький клієнт PriveDor", "Пустая папка или готовый игровой клиент PriveDor"), 390, 370, 860, 34, 21, "#BED3E9", false);
            var folder = InstallInput(settings.ClientFolder); Put(modalLayer, folder, 390, 412, 718, 46);
            var browse = ButtonAt(modalLayer, T("Обрати…", "Выбрать…"), "browse-folder", 1120, 412, 166, 46, () =>
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = T("Створи окрему порожню папку для PriveDor", "Создай отдельную пустую папку для PriveDor");
                    dialog.ShowNewFolderButton = true;
                    if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) folder.Text = dialog.SelectedPath;
                }
            }); browse.Background = Brush("#234C80"); browse.BorderBrush = Brush("#6997C2");
            Text(modalLayer, T("HTTPS-адреса завантаження від адміністратора", "HTTPS-адрес загрузки от администратора"), 390, 481, 860, 32, 21, "#BED3E9", false);
            var feed = InstallInput(settings.FeedUrl); Put(modalLayer, feed, 390, 520, 896, 46);
            // Explains the two accepted folder states: empty for a full download, or a ready
            // package that is adopted without downloading again.
            Text(modalLayer, T("Порожня папка — завантаження повного клієнта (13,3 ГБ). Готовий пакет — перевірка підпису й підключення без повторного завантаження. Для гри на VPS Tailscale не потрібен; для тимчасової роздачі з ноутбука — потрібен.", "Пустая папка — загрузка полного клиента (13,3 ГБ). Готовый пакет — проверка подписи и подключение без повторной загрузки. Для игры на VPS Tailscale не нужен; для временной раздачи с ноутбука — нужен."), 390, 590, 896, 102, 21, "#ADC5DE", false);
            ButtonAt(modalLayer, T("Скасувати", "Отмена"), "install-cancel", 730, 728, 250, 48, CloseModal);
            var save = ButtonAt(modalLayer, T("Зберегти", "Сохранить"), "install-save", 997, 728, 289, 48, () =>
            {
                try
                {
                    // ValidateRoot may reject the path and returns the folder to store. A
                    // non-empty feed URL must parse as an absolute URI accepted by HttpFeed, and
                    // that object is discarded after the check.
                    string folderResult = PlayerInstallPolicy.ValidateRoot(folder.Text.Trim());
                    if (!string.IsNullOrWhiteSpace(feed.Text)) new HttpFeed(new Uri(feed.Text.Trim(), UriKind.Absolute));
                    // A non-empty folder is accepted only if it already holds an install marker or
                    // a package manifest, so existing unrelated files are never adopted.
                    if (Directory.Exists(folderResult) && Directory.GetFileSystemEntries(folderResult).Length > 0 && !File.Exists(Path.Combine(folderResult, PlayerInstallPolicy.MarkerName)) && !File.Exists(Path.Combine(folderResult, "package-manifest.json")))
                        throw new IOException(T("Це не готовий пакет PriveDor. Обери іншу папку.", "Это не готовый пакет PriveDor. Выбери другую папку."));
                    settings.ClientFolder = folderResult; settings.FeedUrl = feed.Text.Trim(); SaveSettings();
                    // Saved values replace the old ones, and the previous release and readiness
                    // are cleared before an inspect run re-reads the new folder.
                    installedRelease = null; playerReady = false;
                    CloseModal(); Render(); StartPlayerWork("inspect");
                }
                catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "PriveDor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
            }); save.Background = Brush("#234C80"); save.BorderBrush = Brush("#6997C2");
        }
        private TextBox InstallInput(string value)
        {
            return new TextBox { Text = value ?? "", FontSize = 21, Padding = new Thickness(8), VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brush("#132840"), Foreground = Brush("#EDF4FF"), CaretBrush = Brushes.White,
                BorderBrush = Brush("#5989B1"), BorderThickness = new Thickness(1), SelectionBrush = Brush("#367CC4") };
        }

        /// <summary>
        /// At most one modal exists; removing it from the canvas and clearing the field keeps
        /// Escape handling consistent.
        /// </summary>
        private void CloseModal() { if (modalLayer != null) canvas.Children.Remove(modalLayer); modalLayer = null; }

        /// <summary>
        /// Shows a message dialog as a modal layer, replacing any open one; the dim backdrop covers
        /// the area below the header, so header buttons stay usable.
        /// </summary>
        private void Info(string title, string body)
        {
            CloseModal();
            modalLayer = new Canvas();
            Put(canvas, modalLayer, 0, 0, DesignWidth, DesignHeight);
            Panel(modalLayer, 55, 251, 1570, 648, "#AB020916");
            var panel = new Border
            {
                Background = Brush("#FA0A1A2D"),
                BorderBrush = Brush("#8BB4D8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Effect = new DropShadowEffect { BlurRadius = 35, Color = Colors.Black, Opacity = 0.7, ShadowDepth = 5 }
            };
            Put(modalLayer, panel, 410, 310, 850, 435);
            Text(modalLayer, "PRIVEDOR", 449, 339, 710, 27, 17, "#88B8E5", true);
            Text(modalLayer, title, 447, 385, 735, 57, 35, "#EEF6FF", true);
            Text(modalLayer, body, 449, 458, 755, 202, 24, "#C4D5E8", false);
            var close = ButtonAt(modalLayer, T("ЗРОЗУМІЛО", "ПОНЯТНО"), "modal-ok", 987, 671, 220, 48, CloseModal);
            close.Background = Brush("#234C80"); close.BorderBrush = Brush("#6997C2");
            ButtonAt(modalLayer, "×", "modal-close", 1196, 328, 42, 42, CloseModal).FontSize = 30;
            // Focus goes to the confirm button so keyboard input dismisses the dialog right away.
            close.Focus();
        }

        /// <summary>
        /// With no run active the window closes now; otherwise the run is cancelled and its
        /// completion path performs the close, unless it ends in an error.
        /// </summary>
        private void RequestClose()
        {
            if (work == null) { Close(); return; }
            closeAfterWork = true; work.Cancel(); RefreshProgress();
        }
    }
}
