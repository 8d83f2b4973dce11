/*
 * Pairs a controller address with an optional SPA configuration; ToString yields only the address,
 * which is what the login log lines print.
 */
using System;

using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class ControllerUrl
    {
        public readonly Uri Url;
        public readonly SpaConfig Spa;

        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            Url = url;
            Spa = spa;
        }

        public override string ToString()
        {
            return Url.ToString();
        }
    }
}
