/*
 * Builds the fixed paths the add-in uses: the settings file and language file live in a product
 * folder under the roaming application-data directory, while logs go under the local
 * application-data directory.
 */
using System; using System.IO;
namespace AutoGuardadoRevit.Infrastructure{
 internal static class AppPaths{
  const string ProductFolderName="AutoGuardadoRevit";
  public static string SettingsDirectory{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),ProductFolderName);}}
  public static string SettingsFile{get{return Path.Combine(SettingsDirectory,"Configuracion.xml");}}
  public static string LanguageFile{get{return Path.Combine(SettingsDirectory,"Idioma.txt");}}
  public static string LogsDirectory{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),ProductFolderName,"Logs");}}
 }
}
