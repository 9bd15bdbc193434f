/*
 * Declares a handler delegate that receives the sending object and plain EventArgs.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;
using BaseLib.Forms;
using BaseLib.Param;
using BaseLibS.Util;
using MaxQuantLib;
using MaxQuantPLib.MaxQb;

namespace MaxQuantPLib.Forms
{
    public delegate void LegendDataNeedHandler2(object source, EventArgs e);
}
