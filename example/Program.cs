/*
 * Sets the proxy's base URL from the first argument and prints both kinds of notification. It then
 * registers the user key given as the second argument and runs until standard input ends.
 */
using System;
using RisServices.Client;
using RisServices.Proxy;

RisServicesHttpClientProxy.BaseURL = args[0];
RSNotifications.LookupTableChanged += lookup => Console.WriteLine("Lookup table changed: " + lookup);
RSNotifications.OverrideStudyLocksNotification += details => Console.WriteLine("Study locks overridden: " + string.Join(", ", details.StudyKeys));
await RSNotifications.RegisterRSNotifications(long.Parse(args[1]));
while (Console.ReadLine() != null)
{
}
