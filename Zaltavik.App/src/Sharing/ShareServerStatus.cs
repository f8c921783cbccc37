/*
 * Six share-server states; Off is first, so a default-initialized status reads Off.
 */
namespace Zaltavik.App.Sharing;

public enum ShareServerStatus
{
	Off,
	Idle,
	Running,
	NotPrivateNetwork,
	PortBusy,
	Error
}
