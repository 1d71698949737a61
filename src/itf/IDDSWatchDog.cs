  
namespace vs.com.galretro.dds.util.watchdog.itf
{
    /// <remarks>
    /// Title:WatchDog
    /// Description: 監控另一個完全無關聯的執行檔
    ///           具體來說 當完全符和路徑名稱的執行檔消失即重新啟動新的來取代之
    ///                      若在一定時間內檢查無應答
    ///                      －－＞則終止該檔起始一個新的
    /// </remarks>
    public interface IDDSWatchDog
    {
        /// <summary>
        /// Implementations may block until the form exists.
        /// </summary>
        void startWatchDog();
        void stopWatchDog();

        /// <summary>
        /// Setting this persists it in configuration.
        /// </summary>
        string WatchedProgramArguments { get; set; }
    }
}
