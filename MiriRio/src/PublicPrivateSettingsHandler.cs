/*
 * Two abstract settings bases that fix where a settings type is stored: the private settings path
 * with the flag true, or the public path with the flag false.
 */
namespace MiriRio
{
    [ClassName("PrivateSettingsHandler")]
    public abstract class PrivateSettingsHandler<T>: SettingsHandler<T> where T:  SettingsHandler<T>
    {
        protected PrivateSettingsHandler() : base()
        { }

        /// <summary>
        /// The bool argument only selects this overload; its value is ignored.
        /// </summary>
        protected PrivateSettingsHandler(bool dummy) : base(EnvironmentHandler.PrivateSettingsPath, true)
        { }
    }

    [ClassName("PublicSettingsHandler")]
    public abstract class PublicSettingsHandler<T>: SettingsHandler<T> where T: SettingsHandler<T>
    {
        protected PublicSettingsHandler() : base()
        { }

        protected PublicSettingsHandler(bool dummy) : base(EnvironmentHandler.PublicSettingsPath, false)
        { }
    }
}
