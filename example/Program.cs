// The example host: creates the extension as the Crestron host does, prints what the extension hands
// the host, and reads commands from standard input. It does the host's part and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.AndroidTV;

// One controller serves both the resources and the set command below; the extension's items are on
// it once the extension is built.
var controller = new DataDrivenConfigurationController();
var resources = new DriverImplementationResources(controller);
// Both handlers are attached before the extension is constructed, so anything it publishes while
// starting is printed too.
resources.EntityStateChanged += (id, state) =>
	Console.WriteLine("host: state " + id + " | " + string.Join(", ", state.Select(s => s.Key + "=" + s.Value)));
controller.DefinitionChanged += () => Console.WriteLine("host: definition changed");

var driver = new Extension(new DriverControllerCreationArgs(), resources);
foreach (var item in controller.Items) Console.WriteLine("host: item " + item.Id + " | " + item.Label);

string line;
while ((line = Console.ReadLine()) != null) {
	// RemoveEmptyEntries tolerates repeated spaces, and a blank line yields no words and is
	// skipped.
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length == 0) continue;
	if (words[0] == "quit") break;
	if (words[0] == "set") {
		// set <id> <value> ...: one configuration step; "" is an empty value
		var values = new Dictionary<string, DriverEntityValue>();
		// Words after set are read as id and value pairs, and a trailing id with no value is
		// dropped. For set a 5 b x, a gets the number 5 and b the text x. Two quote marks stand
		// for empty because splitting never yields an empty word.
		for (int i = 1; i + 1 < words.Length; i += 2)
			values[words[i]] = long.TryParse(words[i + 1], out long number) ? new DriverEntityValue(number) : new DriverEntityValue(words[i + 1] == "\"\"" ? string.Empty : words[i + 1]);
		// ApplyStep returns null when the step is accepted, and otherwise errors keyed by item.
		ConfigurationItemErrors errors = controller.ApplyStep("apply", values);
		Console.WriteLine(errors == null ? "host: applied | configured " + controller.IsConfigured : "host: errors | " + string.Join(", ", errors.Select(e => e.Key + "=" + e.Value)));
	}
	else if (words[0] == "license" && words.Length == 2) driver.licenseStateChanged(words[1] == "on");
	else if (!useHandler(words[0])) Console.WriteLine("host: unknown command");
}
driver.Dispose();
Console.WriteLine("host: disposed");

// <capability>.<handler>: the capability is found by its SOLNOTECApi name on the device's Capabilities
bool useHandler(string name) {
	// For menuButton.onUp, the parts are the capability name and the member name; any other count
	// of dots is refused.
	string[] parts = name.Split('.');
	object capabilities = member(driver.Device, "Capabilities");
	if (parts.Length != 2 || capabilities == null) return false;
	// Every public member of the capabilities object is read, with methods and indexers giving
	// null. The first value whose runtime type carries the matching SOLNOTECApi name is chosen.
	object capability = capabilities.GetType().GetMembers().Select(m => member(capabilities, m.Name))
		.FirstOrDefault(c => c?.GetType().GetCustomAttribute<SOLNOTECApiAttribute>()?.Name == parts[0]);
	object handler = capability == null ? null : member(capability, parts[1]);
	// A command handler receives a single Pulse. A null or differently typed member falls through
	// to false, which prints unknown command.
	if (handler is Action<SOLNOTECCommandFunction> command) command(SOLNOTECCommandFunction.Pulse);
	else if (handler is Action action) action();
	else return false;
	// onUpdate follows each handler, the same order the tests use after pressing a button.
	driver.onUpdate();
	return true;
}

// Fields are tried before properties. An indexed property gives null because it cannot be read
// without an index.
static object member(object target, string name) {
	Type type = target.GetType();
	FieldInfo field = type.GetField(name);
	PropertyInfo property = field == null ? type.GetProperty(name) : null;
	return field != null ? field.GetValue(target) : property?.GetIndexParameters().Length == 0 ? property.GetValue(target) : null;
}
