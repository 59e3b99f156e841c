namespace Privitix
{
	/// <summary>
	/// A class implementing this interface can easily be run in a worker thread.
	/// </summary>
	public interface IWork
	{
		/// <summary>
		/// Called on ThreadPool thread to execute work.
		/// </summary>
		void Execute();
	}
}
