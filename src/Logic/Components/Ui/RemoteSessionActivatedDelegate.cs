/*
 * Callback that receives a remote session's launch info and an optional instance id.
 */
namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.ClientApps.Types;

public delegate void RemoteSessionActivatedDelegate(RemoteSessionLaunchInfo info, Guid? instance);
