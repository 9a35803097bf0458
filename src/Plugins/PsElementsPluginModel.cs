namespace Installer.Plugins
{
    public class PsElementsPluginModel: PhotoshopPluginModel
    {
        public PsElementsPluginModel(string appName):base(appName)
        {            
        }

        protected override void Init(string appName)
        {
            _psPlugin = new PsElementsPluginSettings(appName);
            InitTargetRegistry();
        }
    }
}
