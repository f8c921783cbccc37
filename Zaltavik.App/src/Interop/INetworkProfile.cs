/*
 * Pairs a nullable Changed event with a synchronous check for whether a private network is
 * connected.
 */
using System;

namespace Zaltavik.App.Interop;

public interface INetworkProfile
{
	event EventHandler? Changed;

	bool IsPrivateNetworkConnected();
}
