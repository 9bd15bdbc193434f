/*
 * Enumerates three options: None, BestIdentified and BestLocalized.
 */
using System.Windows.Forms;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Util;
using BaseLib.Forms;

namespace MaxQuantPLib.Forms
{
    public enum ShowMsmsFromSite {None, BestIdentified, BestLocalized}
}
