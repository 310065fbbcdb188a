/*
 * Runs the launcher window's flow. On load it shows the installed game and launcher versions,
 * fetches server settings from the account server, and lets the launcher replace itself if a newer
 * build is published. It then restores a saved session or shows the sign-in form. EnterAsync
 * stores the session and refresh token in fields that the later handlers read, then checks the
 * game against the update manifest. The gameState field decides what the single Play button does:
 * install or update through the updater, or, once Ready, fetch a launch ticket and start the game
 * process before closing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Konigsturm.Launcher;

public partial class MainWindow : Window
{
    // Where you are in the play flow.
    private enum GameState { Checking, NeedsInstall, NeedsUpdate, Ready }

    /// <summary>
    /// Loaded once when the window is built; only OnTargetChanged writes it back, through
    /// config.Save.
    /// </summary>
    private readonly LauncherConfig config = LauncherConfig.Load();
    private readonly AccountClient account;
    private readonly SelfUpdater selfUpdater = new();
    private readonly Updater updater = new();
    /// <summary>
    /// Passed to the async account and update calls and cancelled in Closed. Handlers that catch
    /// OperationCanceledException treat it as the window closing and leave the UI as it is.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();

    /// <summary>
    /// Set only in StartAsync. The later handlers read it as server! and assume that fetch
    /// succeeded.
    /// </summary>
    private ServerConfig? server;       // URLs, fetched from the account server
    private Manifest? manifest;
    /// <summary>
    /// Null while signed out; the verification, location and play handlers return early on null
    /// instead of calling the account server.
    /// </summary>
    private string? refreshToken;       // account refresh token while signed in
    private string? username;
    private AccountSession? session;    // the current session: verified flag, email, ...
    private bool registerMode;

    /// <summary>
    /// Written only by SetGameState, which also keeps the Play button's label and enabled flag in
    /// step with it.
    /// </summary>
    private GameState gameState = GameState.Checking;

    public MainWindow()
    {
        // Clean up the .old exe a previous self-update left behind.
        SelfUpdater.CleanUpOldVersion();

        InitializeComponent();

        account = new AccountClient(config.AccountServerUrl);

        // Runs on Loaded rather than in the constructor, so every named control already exists
        // when StartAsync writes to them.
        Loaded += async (_, _) => await StartAsync();

        Closed += (_, _) =>
        {
            shutdown.Cancel();
        };
    }

    private async Task StartAsync()
    {
        // For example "Game version 1.2.0   -   launcher 1.0.3", or "Game not installed yet   -
        // launcher 1.0.3" when no installed version is found.
        VersionText.Text = (Updater.InstalledVersion(config.InstallDirectory) is { } installed
            ? $"Game version {installed}" : "Game not installed yet")
            + $"   -   launcher {SelfUpdater.CurrentVersion}";

        // If the config fetch fails, the whole start stops here: no self-update, no server switch
        // and no sign-in screen, only the error text.
        try { server = await account.GetConfigAsync(shutdown.Token); }
        catch (AccountException ex) { ShowError(ex.Message); return; }

        // Temporary text: the self-update status callback and then ShowTarget both overwrite
        // ServerText.
        ServerText.Text = "Server: " + server.SpacetimeUri;

        // Launcher self-update: if a newer launcher version is up, swap the exe and
        // restart right away - before any game check is offered. Any real problem
        // says why, then carries on to the normal flow.
        if (SelfUpdater.RunningExecutable() is { } exePath)
        {
            try
            {
                // ServerText is the status callback, and StartExecutable is the relaunch step that
                // must report the new process started before this returns true.
                bool updated = await selfUpdater.UpdateIfNeededAsync(
                    server.UpdateUrl,
                    SelfUpdater.CurrentVersion,
                    exePath,
                    text => ServerText.Text = text,
                    SelfUpdater.StartExecutable,
                    shutdown.Token);

                if (updated)
                {
                    // The file is swapped and the new copy is already running: close
                    // this instance so only one launcher is alive at a time.
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (AccountException ex) { ServerText.Text = "Launcher update failed: " + ex.Message; }
            catch (IOException ex) { ServerText.Text = "Launcher update failed: " + ex.Message; }
            catch (OperationCanceledException) { return; } // app is closing
        }

        // Runs after the self-update. ShowTarget replaces the server line with the chosen target,
        // and the combo box is set to match the saved config.
        InitTargetSwitch();

        // Try the remembered session before showing the login screen.
        if (SecureStore.Load() is { } saved)
        {
            try
            {
                // A refresh returns a new refresh token, which replaces the stored one before
                // entering, so the saved file always holds the latest token.
                var remembered = await account.RefreshAsync(saved, shutdown.Token);
                SecureStore.Save(remembered.RefreshToken);
                await EnterAsync(remembered);
            }
            catch (AccountException)
            {
                // A refused token is deleted so the next start does not try it again.
                SecureStore.Clear();
                ShowLogin();
            }
        }
        else
        {
            ShowLogin();
        }
    }

    // --- Sign in / create account ---------------------------------------

    private void ShowLogin()
    {
        PlayPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        ErrorText.Text = "";
        // The password is cleared each time the form appears, including after sign-out.
        PasswordBox.Clear();
    }

    private void OnToggleMode(object? sender, RoutedEventArgs e)
    {
        // Toggles between sign-in and register mode; OnLoginClicked reads registerMode to decide
        // whether to register before logging in.
        registerMode = !registerMode;
        LoginTitle.Text = registerMode ? "Create an account" : "Sign in";
        LoginButton.Content = registerMode ? "Create account" : "Sign in";
        ToggleModeButton.Content = registerMode ? "I already have an account" : "Create an account";
        EmailPanel.Visibility = registerMode ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = "";
    }

    private async void OnLoginClicked(object? sender, RoutedEventArgs e)
    {
        // Only the username is trimmed; the password is used exactly as typed.
        string name = UsernameBox.Text.Trim();
        string password = PasswordBox.Password;

        if (name.Length == 0 || password.Length == 0)
        {
            ShowError("Enter a username and password.");
            return;
        }

        // Disabled while requests are pending. The finally block re-enables it on every exit,
        // including the early return for a missing email.
        LoginButton.IsEnabled = false;
        ErrorText.Text = "";

        try
        {
            if (registerMode)
            {
                string email = EmailBox.Text.Trim();
                if (email.Length == 0)
                {
                    ShowError("Enter your email address.");
                    return;
                }

                // Registering does not sign in by itself; the login below uses the same
                // credentials, so a new account lands signed in.
                await account.RegisterAsync(name, password, email, shutdown.Token);
            }

            AccountSession signedIn = await account.LoginAsync(name, password, shutdown.Token);

            // An unchecked box also deletes any earlier saved token, so a previous account is not
            // restored on the next start.
            if (RememberBox.IsChecked == true)
                SecureStore.Save(signedIn.RefreshToken);
            else
                SecureStore.Clear();

            PasswordBox.Clear();
            await EnterAsync(signedIn);
        }
        catch (AccountException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private async void OnSignOutClicked(object? sender, RoutedEventArgs e)
    {
        // LogoutAsync swallows an unreachable server and a refused logout, so the token and the
        // stored copy are always cleared.
        if (refreshToken is not null)
            await account.LogoutAsync(refreshToken);

        refreshToken = null;
        SecureStore.Clear();
        ShowLogin();
    }

    // Signed in: confirm the game is present and current before letting them play.
    private async Task EnterAsync(AccountSession signedIn)
    {
        // Kept in fields for the verification, location, play and sign-out handlers.
        session = signedIn;
        refreshToken = signedIn.RefreshToken;
        username = signedIn.Username;

        LoginPanel.Visibility = Visibility.Collapsed;
        PlayPanel.Visibility = Visibility.Visible;
        WelcomeText.Text = "Welcome, " + signedIn.Username;

        ShowVerifyBanner();
        // Not awaited, so the location loads alongside the game check; ShowLastLocationAsync
        // swallows its own failures.
        _ = ShowLastLocationAsync();

        await CheckGameStateAsync();
    }

    private void SetGameState(GameState state)
    {
        gameState = state;
        PlayButton.Content = state switch
        {
            GameState.NeedsInstall => "Install",
            GameState.NeedsUpdate => "Update",
            GameState.Ready => "Play",
            _ => "Checking...",
        };
        // Only Checking disables the button; Install and Update stay clickable because
        // OnPlayClicked then runs the update.
        PlayButton.IsEnabled = state != GameState.Checking;
    }

    // --- Update / install -------------------------------------------------

    private async Task CheckGameStateAsync()
    {
        SetGameState(GameState.Checking);
        RetryButton.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        ProgressBar.Value = 0;
        ProgressText.Text = "Checking for updates...";

        try
        {
            manifest = await updater.FetchManifestAsync(server!.UpdateUrl, shutdown.Token);
        }
        catch (AccountException ex)
        {
            ShowError(ex.Message);
            ProgressText.Text = "";
            RetryButton.Content = "Retry";
            RetryButton.Visibility = Visibility.Visible;
            return;
        }
        catch (OperationCanceledException)
        {
            // On cancel the state stays Checking, which leaves Play disabled while the window
            // closes.
            return;
        }

        string? installed = Updater.InstalledVersion(config.InstallDirectory);
        // A missing game exe counts as not installed even when a version is recorded.
        bool gamePresent = File.Exists(Path.Combine(config.InstallDirectory, manifest.GameExe));
        // Example: installed "1.1", manifest "1.2", exe present gives NeedsUpdate; installed null
        // gives NeedsInstall. The check is an exact string compare, so any difference, even an
        // older server version, counts as an update.
        SetGameState(installed is null || !gamePresent ? GameState.NeedsInstall
            : installed != manifest.Version ? GameState.NeedsUpdate
            : GameState.Ready);

        ProgressText.Text = gameState switch
        {
            GameState.NeedsInstall => $"Königsturm {manifest.Version} is ready to install.",
            GameState.NeedsUpdate => $"Version {manifest.Version} is available (you have {installed}).",
            _ => "Up to date.",
        };
        ProgressBar.Value = gameState == GameState.Ready ? 1 : 0;
    }

    // --- Email verification banner --------------------------------------

    private void ShowVerifyBanner()
    {
        // Hidden when there is no session or the email is already verified.
        bool show = session is { EmailVerified: false };
        VerifyBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        // Stronger wording when the server requires a verified email; a null server falls back to
        // the softer text.
        VerifyText.Text = server is { RequireVerifiedEmail: true }
            ? "Verify your email to play. We sent a link to " + session!.Email + "."
            : "Please verify your email. We sent a link to " + session!.Email + ".";
    }

    private async void OnResendVerification(object? sender, RoutedEventArgs e)
    {
        if (refreshToken is null) return;
        try
        {
            await account.ResendVerificationAsync(refreshToken, shutdown.Token);
            ErrorText.Text = "Verification email sent - check your inbox.";
        }
        catch (AccountException ex) { ShowError(ex.Message); }
    }

    // Re-login picks up email_verified once the player has clicked the link.
    private async void OnCheckVerified(object? sender, RoutedEventArgs e)
    {
        if (refreshToken is null) return;
        try
        {
            var refreshed = await account.RefreshAsync(refreshToken, shutdown.Token);
            refreshToken = refreshed.RefreshToken;
            // Re-saved only if a token was already stored, so an unchecked Remember box is still
            // respected.
            if (SecureStore.Load() is not null)
                SecureStore.Save(refreshed.RefreshToken);
            session = refreshed;
            ShowVerifyBanner();
            ErrorText.Text = refreshed.EmailVerified
                ? "" : "Not verified yet - open the link in your email first.";
        }
        catch (AccountException ex) { ShowError(ex.Message); }
    }

    // 'Forgot password?' opens the website's reset page in the browser.
    private void OnForgotPassword(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(server?.WebsiteUrl))
        {
            ShowError("The password reset page is not available yet.");
            return;
        }
        // The trailing slash is trimmed so exactly one slash comes before forgot-password.
        OpenInBrowser(server.WebsiteUrl.TrimEnd('/') + "/forgot-password");
    }

    private void OpenInBrowser(string url)
    {
        try
        {
            // With UseShellExecute true, the shell opens the URL in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowError("Could not open your browser. Go to " + url);
        }
    }

    // --- Play button ------------------------------------------------------

    private async void OnPlayClicked(object? sender, RoutedEventArgs e)
    {
        if (gameState is GameState.NeedsInstall or GameState.NeedsUpdate)
        {
            await RunUpdateAsync();
            return;
        }
        if (gameState != GameState.Ready || refreshToken is null) return;

        PlayButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            // The ticket is single-use, so a fresh one is fetched for every start.
            string ticket = await account.GetLaunchTicketAsync(refreshToken, shutdown.Token);
            (string uri, string database) = Maincloud
                ? (config.MaincloudUri, config.MaincloudDatabase)
                : (config.LocalUri, config.LocalDatabase);

            // UseShellExecute is false so ArgumentList can be used, and the game runs with the
            // install folder as its working directory.
            var start = new ProcessStartInfo(Path.Combine(config.InstallDirectory, manifest!.GameExe))
            {
                UseShellExecute = false,
                WorkingDirectory = config.InstallDirectory,
            };
            // ArgumentList passes each element as its own argument, so a ticket or URI with spaces
            // stays one value.
            foreach (string arg in new[] { "--login-ticket", ticket, "--spacetime-uri", uri, "--database", database })
                start.ArgumentList.Add(arg);
            Process.Start(start);

            // The game runs on its own; the launcher is no longer needed.
            Close();
        }
        catch (AccountException ex)
        {
            ShowError(ex.Message);
            PlayButton.IsEnabled = true;
        }
        catch (Win32Exception ex)
        {
            ShowError("Could not start the game: " + ex.Message);
            PlayButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // app is closing
        }
    }

    private async Task RunUpdateAsync()
    {
        PlayButton.IsEnabled = false;
        RetryButton.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        ProgressBar.Value = 0;

        // Progress created on the UI thread posts each report back to it, so the lambda can update
        // controls directly.
        var progress = new Progress<UpdateProgress>(p =>
        {
            ProgressText.Text = p.Status;
            ProgressBar.Value = p.Fraction;
        });

        try
        {
            // The manifest returned by the update replaces the earlier one, so Play starts that
            // manifest's GameExe.
            manifest = await updater.UpdateAsync(server!.UpdateUrl, config.InstallDirectory, progress, shutdown.Token);
            VersionText.Text = $"Game version {manifest.Version}   -   launcher {SelfUpdater.CurrentVersion}";
            SetGameState(GameState.Ready);
        }
        catch (AccountException ex)
        {
            ShowError(ex.Message);
            FailedUpdate();
        }
        catch (OperationCanceledException)
        {
            // app is closing
        }
        catch (IOException ex)
        {
            ShowError("Could not write the game files: " + ex.Message);
            FailedUpdate();
        }
    }

    private void FailedUpdate()
    {
        RetryButton.Content = "Retry";
        RetryButton.Visibility = Visibility.Visible;
        // Ready becomes NeedsUpdate; NeedsInstall and NeedsUpdate are set again unchanged, which
        // re-enables Play so the user can try again.
        SetGameState(gameState == GameState.Ready ? GameState.NeedsUpdate : gameState);
    }

    private async void OnRetryClicked(object? sender, RoutedEventArgs e)
    {
        // Retry runs the full manifest check again instead of repeating the update directly.
        await CheckGameStateAsync();
    }

    private async Task ShowLastLocationAsync()
    {
        LocationText.Text = "";
        if (refreshToken is null) return;
        try
        {
            (int floor, string zone) = await account.GetLastLocationAsync(refreshToken, shutdown.Token);
            // A floor of zero or less counts as no saved progress. For example, floor 3 with an
            // empty zone shows "Floor 3".
            LocationText.Text = floor <= 0 ? "A new adventure awaits"
                : string.IsNullOrEmpty(zone) ? $"Floor {floor}" : $"Floor {floor}  -  {zone}";
        }
        catch (Exception) { }
    }

    // --- Server target switch --------------------------------------------

    private bool Maincloud => config.Target.Equals("Maincloud", StringComparison.OrdinalIgnoreCase);

    private void ShowTarget() =>
        ServerText.Text = Maincloud
            ? $"Server: Maincloud ({config.MaincloudUri})"
            : $"Server: Local, through the tunnel ({config.LocalUri})";

    private void InitTargetSwitch()
    {
        ShowTarget();
        TargetPanel.Visibility = config.ShowServerSwitch ? Visibility.Visible : Visibility.Collapsed;
        // Index 1 is the Maincloud entry and index 0 is local; setting it can raise
        // OnTargetChanged, which saves the same target again.
        TargetBox.SelectedIndex = Maincloud ? 1 : 0;
    }

    private void OnTargetChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || TargetBox.SelectedItem is not ComboBoxItem { Tag: string tag })
            return; // also fires while the window is still loading

        // Saved at once so the next launcher start keeps the choice; OnPlayClicked reads Maincloud
        // at click time.
        config.Target = tag;
        config.Save();
        ShowTarget();
    }

    private void ShowError(string message)
    {
        // ErrorText also carries non-error notes, such as the resend confirmation, so each new
        // action clears it first.
        ErrorText.Text = message;
    }
}
