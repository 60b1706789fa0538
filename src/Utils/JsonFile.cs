/*
 * Declares only a private list of ConfigurationFileDescriptor entries and no other members.
 */
using System.Collections.Generic;
using Pelritro.Jaltelio.Commissining.App.Model;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	public class JsonFile
	{
		private List<ConfigurationFileDescriptor> json { get; set; }
	}
}
