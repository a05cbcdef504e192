/*
 * Empty interface; implementing it adds no members or behaviour.
 */
namespace Ixdalin.DFA;

public interface INotificationSource
{ }
