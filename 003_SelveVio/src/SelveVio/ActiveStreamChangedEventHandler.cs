/*
 * Event handler signature that takes the sender and an ActiveStreamChangedEventArgs.
 */
#nullable disable
namespace SelveVio
{
  public delegate void ActiveStreamChangedEventHandler(
    object sender,
    ActiveStreamChangedEventArgs eventArgs);
}
