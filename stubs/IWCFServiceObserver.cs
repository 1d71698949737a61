// Stand-in for the DDS WCF service helper's observer contract: the helper calls it when its
// service has opened.
namespace vs.com.galretro.dds.util.wcf.itf
{
    public interface IWCFServiceObserver
    {
        void onServiceOpened(string sServiceMetaURL);
    }
}
