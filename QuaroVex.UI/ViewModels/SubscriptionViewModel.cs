/*
 * Backs the subscription page: each navigation fetches the subscription for the stored user token
 * and this computer's id, then exposes it with the locally stored Settings. Changes to four
 * Settings flags are written straight back to the repository. When the server returns no
 * subscription, a deactivation dialog is shown and the sublack resource is sent on the message bus
 * instead.
 */
using System;
using System.Reactive;
using LiteDB;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using QuaroVex.Core.Extensions;
using QuaroVex.Core.Legacy;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services.Interfaces;
using QuaroVex.UI.Properties;
using Splat;

namespace QuaroVex.UI.ViewModels
{
    public class SubscriptionViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        private readonly LiteRepository _repository;
        private readonly IQuaroVexApi _quaroVexApi;
        private readonly string _productKey;
        private Settings _settings;
        private bool _startLogout;
        private Subscription _subscription;

        public SubscriptionViewModel(LiteRepository repository, IQuaroVexApi quaroVexApi, IScreen screen)
        {
            _quaroVexApi = quaroVexApi;
            _repository = repository;
            HostScreen = screen;
            _productKey = LegacyHardwareId.GetID();

            // Any observed change among these four flags writes the whole current Settings object
            // back through the repository.
            this.WhenAnyValue(x => x.Settings.DetectNewlyInstallPrograms, x => x.Settings.AutoLogin,
                    x => x.Settings.AutoUpdatePrograms, x => x.Settings.EnableNotifications)
                .Subscribe(x => { _repository.Update(Settings); });

            this.WhenNavigatedToObservable().Subscribe(async _ =>
            {
                var subscription =
                    await _quaroVexApi.GetSubscriptionAsync(_repository.FirstOrDefault<User>().Token, _productKey);
                // Null means no subscription for this token and computer; Settings and
                // Subscription keep their previous values.
                if (subscription == null)
                {
                    await DialogHost.Show(new ApiResult
                    {
                        Msg = "Your computer has been deactivated. If this is an error then please click the" +
                              " link below to login and reactivate your computer",
                        UrlText = "Login Here",
                        Url = "https://www.appvendor.example/login/"
                    });

                    // Sent through MessageBus, which delivers it to listeners subscribed to this
                    // resource's type.
                    MessageBus.Current.SendMessage(Resources.sublack);
                    return;
                }

                // Settings loads before Subscription is set, and Subscription is assigned last so
                // its change notification carries the local user and, when not blank, the
                // capitalised status.
                Settings = _repository.FirstOrDefault<Settings>();
                subscription.User = _repository.FirstOrDefault<User>();
                if (!string.IsNullOrWhiteSpace(subscription.User.Meta.Status))
                    subscription.User.Meta.Status = subscription.User.Meta.Status.FirstCharToUpper();

                Subscription = subscription;
            });
        }

        public Subscription Subscription
        {
            get => _subscription;
            set => this.RaiseAndSetIfChanged(ref _subscription, value);
        }

        public Settings Settings
        {
            get => _settings;
            set => this.RaiseAndSetIfChanged(ref _settings, value);
        }

        public bool StartLogout
        {
            get => _startLogout;
            set => this.RaiseAndSetIfChanged(ref _startLogout, value);
        }

        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }
    }
}
