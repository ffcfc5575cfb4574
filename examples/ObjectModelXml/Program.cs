/*
 * Builds a project with one manager, one task and one money meta field, then writes it with
 * XmlSerializer to the file named by the first argument, or to project.xml. It prints the XML,
 * reads the file back and prints fields of the result. The read-back line uses Tasks[0] and
 * MetaInfo[0] and the status, manager and start date objects, so it expects the round trip to keep
 * them all.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Mediachase.Ibn.ObjectModel;

namespace ObjectModelXml
{
	/// <summary>
	/// Writes a small project graph of the ObjectModel to XML with XmlSerializer, reads it back
	/// and prints what was read. Usage: ObjectModelXml.exe [file.xml]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			string file = args.Length > 0 ? args[0] : "project.xml";

			User manager = new User();
			manager.Id = "1";
			// ObjectType is set by hand on each object.
			manager.ObjectType = ObjectType.User;
			manager.Login = "jsmith";
			manager.FirstName = "John";
			manager.LastName = "Smith";

			Task task = new Task();
			task.Id = "7";
			task.ObjectType = ObjectType.Task;
			task.Title = "Write the specification";
			task.Manager = manager;
			task.PercentCompleted = 40;
			// StartDate has to exist before its Value string is set.
			task.StartDate = new IbnDateTime();
			task.StartDate.Value = "2026-01-05T09:00:00Z";

			MetaField budget = new MetaField();
			budget.Name = "Budget";
			budget.Type = MetaType.Money;
			// The amount is kept as text, and its kind comes from Type.
			budget.Value = "1200.50";

			Project project = new Project();
			project.Id = "3";
			project.ObjectType = ObjectType.Project;
			project.Title = "Website";
			project.Manager = manager;
			project.Status = new DictionaryItem();
			project.Status.Id = 2;
			project.Status.Title = "Active";
			project.Status.DictionaryType = DictionaryType.ProjectStatus;
			// Project and task share one User object. XmlSerializer writes it once for each, so
			// reading back gives two separate User objects.
			project.Tasks = new Task[] { task };
			project.MetaInfo = new MetaField[] { budget };

			XmlSerializer serializer = new XmlSerializer(typeof(Project));
			// StreamWriter(path) replaces any existing file.
			using (StreamWriter writer = new StreamWriter(file))
			{
				serializer.Serialize(writer, project);
			}
			Console.WriteLine(File.ReadAllText(file));

			Project read;
			using (StreamReader reader = new StreamReader(file))
			{
				read = (Project)serializer.Deserialize(reader);
			}
			Console.WriteLine("Read back: project {0} \"{1}\" ({2}), manager {3}, {4} task(s), first \"{5}\" {6}% from {7}, {8} = {9} ({10})",
				read.Id, read.Title, read.Status.Title, read.Manager.Login, read.Tasks.Length, read.Tasks[0].Title,
				read.Tasks[0].PercentCompleted, read.Tasks[0].StartDate.Value, read.MetaInfo[0].Name, read.MetaInfo[0].Value, read.MetaInfo[0].Type);
			return 0;
		}
	}
}
