// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the BitLocker area of the rescue shell; its callers read no state of it.
namespace MelsaRa.ShellConfig.Lib
{
    public class BitLocker : Base
    {
        protected override void Read()
        {
        }

        /// <summary>A locked volume needs its key from the user; nothing is changed on its own.</summary>
        public override bool Automate() => false;
    }
}
