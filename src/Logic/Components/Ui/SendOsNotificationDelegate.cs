/*
 * Callback that carries the type of an operating-system notification to send.
 */
namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.App.Connection;

public delegate void SendOsNotificationDelegate(OsNotificationType notificationType);
