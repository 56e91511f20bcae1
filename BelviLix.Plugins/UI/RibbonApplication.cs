using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Bitmap = System.Drawing.Bitmap;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace BelviLix.Plugins.UI
{
    public class RibbonApplication
    {
        private readonly string customer;

        public RibbonApplication(string customer)
        {
            this.customer = customer;
        }

        public RibbonPanel GetPluginRibbonPanel(UIControlledApplication application)
        {
            try
            {
                application.CreateRibbonTab(customer);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // The tab is already there.
            }
            return application.GetRibbonPanels(customer).FirstOrDefault(p => p.Name == customer)
                ?? application.CreateRibbonPanel(customer, customer);
        }

        public void AddPluginButton(Assembly assembly, RibbonPanel panel, string commandName, string className, ImageSource largeImage, ImageSource image, string toolTip, string longDescription, ImageSource toolTipImage)
        {
            panel.AddItem(CreateButtonData(assembly, commandName, className, largeImage, image, toolTip, longDescription, toolTipImage));
        }

        public void AddPluginButton(Assembly assembly, SplitButton splitButton, string commandName, string className, ImageSource largeImage, ImageSource image, string toolTip, string longDescription, ImageSource toolTipImage)
        {
            splitButton.AddPushButton(CreateButtonData(assembly, commandName, className, largeImage, image, toolTip, longDescription, toolTipImage));
        }

        public ImageSource ToImageSource(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        private static PushButtonData CreateButtonData(Assembly assembly, string commandName, string className, ImageSource largeImage, ImageSource image, string toolTip, string longDescription, ImageSource toolTipImage)
        {
            return new PushButtonData(commandName, commandName, assembly.Location, className)
            {
                LargeImage = largeImage,
                Image = image,
                ToolTip = toolTip,
                LongDescription = longDescription,
                ToolTipImage = toolTipImage
            };
        }
    }
}
