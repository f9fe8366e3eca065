/*
 * Button device whose press and release hooks do nothing until a subclass overrides them.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECButtonDevice() { }

        public virtual void setPress() { }

        public virtual void setRelease() { }
    }
}
