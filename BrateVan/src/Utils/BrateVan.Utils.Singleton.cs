namespace BrateVan.Utils
{
	/// <summary>
	/// Provides a generic implementation of the Singleton pattern.
	/// </summary>
	public static class Singleton<T> where T : class, new()
	{
		private static T instance;

		/// <summary>
		/// Gets the single instance, creating it on first use.
		/// </summary>
		public static T GetInstance()
		{
			// Locking on the type object ensures only one instance is created when threads race on
			// first use.
			lock(typeof(T))
			{
				if(instance == null)
				{
					instance = new T();
				}
				return instance;
			}
		}

		/// <summary>
		/// Use this method if you want to use dummy objecs.
		/// </summary>
		public static void SetInstance(T dummyInstance)
		{
			instance = dummyInstance;
		}
	}
}
