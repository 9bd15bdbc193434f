/*
 * Holds the natural logarithm of 10, computed once.
 */
using System;

namespace BaseLibS.Num {
    public static class NumConstants {
        public static readonly double ln10 = Math.Log(10);
    }
}
