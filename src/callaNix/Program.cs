using System;
using System.Windows.Forms;

using OpenNETCF.Security.Cryptography;
using dalreNor.Core;
using dalreNor.Interface;
using OpenNETCF.Threading;

namespace callaNix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // ApplicationEx from OpenNETCF runs the message loop for the main form.
            OpenNETCF.Windows.Forms.ApplicationEx.Run(new gsForm());
       }
    }
}
