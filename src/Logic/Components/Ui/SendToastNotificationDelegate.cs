/*
 * Callback that carries a toast notification's type and whether it reports success.
 */
namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.App.Connection;

public delegate void SendToastNotificationDelegate(bool success, ToastNotificationType notificationType);
