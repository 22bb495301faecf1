/*
 * Plain data holder with two settable string properties, authCode and lastFour; nothing in it
 * checks their values.
 */
using System;

namespace Resto.Front.Api.GlobalPayPlugin
{
    public class AuthData
    {
        public AuthData() {}
        public String authCode { get; set; }
        public String lastFour { get; set; }
    }
}
