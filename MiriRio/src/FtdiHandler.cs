/*
 * Creates one shared FtdiDeviceHandler per known device type when the class is first used. Each
 * handler gets a vendor id, a product id, two numeric settings and a flag. The handlers are
 * exposed as static settable properties so any code can reach them. Close shuts down the ten named
 * handlers and then logs. BootloaderFtdiHandler refers to the same instance as
 * Ics4MasterModuleHandler, so closing that handler also covers it.
 */
namespace MiriRio {
  [ClassName("FtdiHandler")]
    public static class FtdiHandler {
      public static FtdiDeviceHandler DefaultFtdiHandler { get; set; }
      public static FtdiDeviceHandler InfraredUsbInterfaceHandler { get; set; }
      public static FtdiDeviceHandler OmniProgrammerHandler { get; set; }
      public static FtdiDeviceHandler MdtProgrammerHandler { get; set; }
      public static FtdiDeviceHandler Urib2InterfaceHandler { get; set; }
      public static FtdiDeviceHandler AimInterfaceHandler { get; set; }
      public static FtdiDeviceHandler SixChannelOutputUsbInterfaceHandler { get; set; }
      public static FtdiDeviceHandler SixChannelInputUsbInterfaceHandler { get; set; }
      public static FtdiDeviceHandler Ics4MasterModuleHandler { get; set; }
      public static FtdiDeviceHandler IcsLedLightInterface { get; set; }

    /// <summary>
    /// This handler is not closed on its own; if it is assigned a separate handler, Close will not
    /// close it.
    /// </summary>
    public static FtdiDeviceHandler BootloaderFtdiHandler {get;set;}

      static FtdiHandler() {
        // The static constructor runs once before any member is first used, so every handler
        // exists before its first use.
        DefaultFtdiHandler = new FtdiDeviceHandler(FtdiVendorIds.Default, FtdiProductIds.Default, 57600, 57600, true);
        InfraredUsbInterfaceHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.InfraredUsbInterface, 57600, 57600, false);
        OmniProgrammerHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.OmniProgrammer, 57600, 57600, false);
        MdtProgrammerHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.MdtProgrammer, 57600, 57600, false);
        Urib2InterfaceHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.Urib2Interface, 115200, 115200, true);
        AimInterfaceHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.AimInterface, 115200, 115200, true);
        SixChannelOutputUsbInterfaceHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.SixChannelOutputUsbInterface, 57600, 57600, true);
        SixChannelInputUsbInterfaceHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.SixChannelInputUsbInterface, 57600, 57600, true);
        // This is the only handler whose two numeric settings differ.
        Ics4MasterModuleHandler = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.Ics4MasterModule, 115200, 460800, true);   
        IcsLedLightInterface = new FtdiDeviceHandler(FtdiVendorIds.Lorvatix, FtdiProductIds.IcsLedLightInterface, 9600, 9600, true);
        // This assigns the same instance, not a copy.
        BootloaderFtdiHandler = Ics4MasterModuleHandler;
      }

      /// <summary>
      /// Every closed property must be non-null at this point, or Close throws before the rest are
      /// closed.
      /// </summary>
      public static void Close() {
        DefaultFtdiHandler.Close();
        InfraredUsbInterfaceHandler.Close();
        OmniProgrammerHandler.Close();
        MdtProgrammerHandler.Close();
        Urib2InterfaceHandler.Close();
        AimInterfaceHandler.Close();
        SixChannelOutputUsbInterfaceHandler.Close();
        SixChannelInputUsbInterfaceHandler.Close();
        Ics4MasterModuleHandler.Close();
        IcsLedLightInterface.Close();
        LogHandler.Log("Closed");
      }
    }
}
