/*
 * Drives sign-in for the UI. A ReactiveUI command is enabled only for a valid email and a
 * non-empty password. It calls the login service when internet is available and otherwise returns
 * a message-only result. On success it removes the scheduled "login" job, deletes the storage
 * file, tags Rollbar with the user, upserts the user into LiteDB, sends a tray-icon message and
 * seeds default Settings. On failure it shows the result in a dialog. On each navigation here it
 * may sign in automatically with a saved LiteDB user or the storage-file credentials.
 */
using FluentScheduler;
using LiteDB;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;
using Rollbar;
using Rollbar.DTOs;
using QuaroVex.Core.Extensions;
using QuaroVex.Core.Legacy;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services.Interfaces;
using QuaroVex.Core.Utilities;
using QuaroVex.UI.Properties;
using QuaroVex.UI.Utilities;
using Serilog;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Security;
using System.Security.Cryptography;

namespace QuaroVex.UI.ViewModels
{
    public class LoginViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        private readonly ObservableAsPropertyHelper<bool> _isLoggingIn;
        private readonly ILoginService _loginService;
        private readonly LiteRepository _repository;
        private bool _isLoggedIn;
        private SecureString _password;
        private string _username;

        public LoginViewModel(ILoginService loginService, LiteRepository repository, IScreen screen)
        {
            _loginService = loginService;
            _repository = repository;
            HostScreen = screen;

            // Evaluates to true only when the username is non-blank, passes IsValidEmailAddress
            // and the password has at least one character. A null password gives a null length,
            // and null > 0 is false.
            var validLogin = this.WhenAnyValue(x => x.Username, x => x.Password, (user, pass) =>
                !string.IsNullOrWhiteSpace(user) && user.IsValidEmailAddress() && pass?.Length > 0);

            // Every change of login validity is written to the console.
            validLogin.Subscribe(Console.WriteLine);

            Confirm = new Interaction<string, Unit>();

            Login = ReactiveCommand.CreateFromTask(
                async (User u) =>
                {
                    // A null parameter means the command ran from the bound fields. The user is
                    // built from Username and Password, plus the token of the first saved LiteDB
                    // user if one exists.
                    if (u == null)
                    {
                        u = new User
                        {
                            Username = Username,
                            Password = Password.ConvertToUnsecureString(),
                            Token = _repository.FirstOrDefault<User>()?.Token
                        };
                    }
                    // Without internet the service is not called. The result carries only the
                    // message text.
                    return !Network.IsInternetAvailable()
                        ? new ApiResult { Msg = "No internet available. Unable to log you in" }
                        : await _loginService.LoginAsync(u.Username, u.Password, u.Token);
                }, validLogin);

            // Runs for each result the command produces. Exceptions from the task go to
            // ThrownExceptions instead.
            Login.Subscribe(async x =>
            {
                if (!x.Success)
                {
                    // Both fields being blank points to an automatic sign-in. The first saved
                    // user's password is then decrypted in memory with its token and machine
                    // scope; nothing is written back here.
                    if (string.IsNullOrWhiteSpace(Username) && string.IsNullOrWhiteSpace(Password?.ConvertToUnsecureString()))
                    {
                        var currentUser = _repository.FirstOrDefault<User>();
                        if (currentUser != null)
                        {
                            currentUser.Password = Encryption.Decrypt(currentUser.Password, currentUser.Token, DataProtectionScope.LocalMachine);
                        }
                    }

                    // Show Dialog
                    await DialogHost.Show(x);
                }
                else
                {
                    // Delete Timeout to Re-login
                    JobManager.RemoveJob("login");

                    // Delete Settings File
                    if (Storage.StorageAlreadyExists())
                    {
                        // With the file gone, later navigations sign in from the LiteDB user
                        // instead of the file.
                        System.IO.File.Delete(Storage.GetStoragePathAndFile());
                    }

                    // Log
                    Log.Information("Logged In as {user}", x.User.Username);

                    // Rollbar Tracking 
                    var person = new Person(x.User.Id.ToString())
                    {
                        Email = x.User.Email,
                        UserName = x.User.Username
                    };
                    // Attaches this user to later Rollbar reports.
                    RollbarLocator.RollbarInstance.Config.Person = person;
                    // Save User and Password
                    _repository.Upsert(x.User);

                    // Set Tray Icon
                    MessageBus.Current.SendMessage(Resources.sugreen);

                    // Create Default Advanced Settings
                    if (_repository.FirstOrDefault<Settings>() == null)
                    {
                        // Settings are inserted only when none exist, so existing choices such as
                        // AutoLogin are kept.
                        _repository.Insert(new Settings());
                    }
                }
                // Set after either branch's awaited work, so it follows the latest result.
                IsLoggedIn = x.Success;
            });
            Login.ThrownExceptions.Subscribe(ex =>
            {
                Log.Error(ex, "Login");
                RollbarLocator.RollbarInstance.Error(ex, EnvironmentInfo.Create());
            });
            // IsLoggingIn mirrors the command's IsExecuting stream, for example to show progress.
            Login.IsExecuting.ToProperty(this, x => x.IsLoggingIn, out _isLoggingIn);
            this.WhenNavigatedToObservable().Subscribe(async _ =>
            {
                // Auto-login runs unless AutoLogin is explicitly false. A missing Settings row
                // makes the comparison true, so a first run also tries it.
                if (_repository.FirstOrDefault<Settings>()?.AutoLogin != false)
                {
                    IsLoggedIn = false;
                    var savedUser = _repository.FirstOrDefault<User>();
                    if (savedUser == null)
                    {
                        if (Storage.StorageAlreadyExists())
                        {
                            // Set Login Credentials
                            savedUser = new User
                            {
                                Username = Storage.GetStorageKey(Storage.ElementSelect.UserName),
                                Password = Storage.GetStorageKey(Storage.ElementSelect.Password)
                            };

                            // A failed sign-in already reached ThrownExceptions; Catch keeps Execute's
                            // observable from throwing it again out of this async subscriber.
                            await Login.Execute(savedUser).Catch(Observable.Return<ApiResult>(null));
                        }
                    }
                    else
                    {
                        // The password is stored encrypted with the token. It is decrypted before
                        // being passed as the command parameter, which also supplies the token to
                        // LoginAsync.
                        savedUser.Password = Encryption.Decrypt(savedUser.Password, savedUser.Token, DataProtectionScope.LocalMachine);
                        await Login.Execute(savedUser).Catch(Observable.Return<ApiResult>(null));
                    }
                }
            });
        }

        public Interaction<string, Unit> Confirm { get; }
        public ReactiveCommand<User, ApiResult> Login { get; protected set; }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set => this.RaiseAndSetIfChanged(ref _isLoggedIn, value);
        }

        public bool IsLoggingIn => _isLoggingIn.Value;

        public string Username
        {
            get => _username;
            set => this.RaiseAndSetIfChanged(ref _username, value);
        }

        /// <summary>
        /// Kept as a SecureString and converted to plain text only when a User is built for the
        /// login call.
        /// </summary>
        public SecureString Password
        {
            get => _password;
            set => this.RaiseAndSetIfChanged(ref _password, value);
        }

        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }
    }
}
