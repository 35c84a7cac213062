/*
 * Holds a fixed multi-line notice string and a static method that returns a fixed message; neither
 * keeps any state or takes any input.
 */
namespace ___DO_NOT_STEAL
{
    public static class _READ_ME_FIRST
    {
        public const string NOTICE =
            "========================================================================\r\n" +
            "WHY ARE YOU DECOMPILING THIS MOD?\r\n" +
            "========================================================================";
        
        public static string WhatAreYouDoingHere()
        {
            return "Have some shame and close dnSpy.";
        }
    }
}
