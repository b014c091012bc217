namespace PELDEBEX.ServerCluster.Sync.Alranor
{
	/// <summary>
	/// 素材网站资源同步服务
	/// </summary>
	public interface IAlranorSyncService
	{
		/// <summary>
		/// 开始
		/// </summary>
		void Start();

		/// <summary>
		/// 停止
		/// </summary>
		void Stop();
	}
}
