namespace SelveVio;

/// <summary>
/// Marks a car whose stream is split off another car's; the configuration file stores it with its
/// parent, not in the car list.
/// </summary>
public interface ISubStream
{
}
