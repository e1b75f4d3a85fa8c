/*
 * Carries a VantageButtonStates snapshot to OnButtonChanged subscribers, with the delegate type
 * their handlers must match.
 */
using System;

namespace VantageLibrary
{
    public class VantageButtonChangedEventArgs : EventArgs
    {
        public readonly VantageButtonStates Buttons;
        public VantageButtonChangedEventArgs(VantageButtonStates arrStates)
        {
            Buttons = arrStates;
        }
    };

    public delegate void VantageButtonChangedEventHandler(object sender, VantageButtonChangedEventArgs args);
}
