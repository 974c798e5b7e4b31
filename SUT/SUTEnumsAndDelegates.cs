/*
 * Declares NextViewSelect, a delegate type that takes no arguments and returns nothing.
 */
using System.IO.Ports;
using System.Windows;

namespace SUT
{
	public delegate void NextViewSelect();
}
