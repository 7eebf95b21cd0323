# Shows a toast for the app ID below saying that the upgrade could not finish, with a button that
# dismisses it. ForceUpgrade replaces the app ID placeholder, saves this script and runs it.
[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] | Out-Null
[Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime] | Out-Null

$toastXml = @"
<toast scenario="reminder">
  <visual>
    <binding template="ToastGeneric">
      <text>Upgrade failed</text>
      <text>The upgrade could not finish. Please run the installer again.</text>
    </binding>
  </visual>
  <actions>
    <action activationType="system" arguments="dismiss" content="" />
  </actions>
</toast>
"@

$document = New-Object Windows.Data.Xml.Dom.XmlDocument
$document.LoadXml($toastXml)
$toast = New-Object Windows.UI.Notifications.ToastNotification $document
[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('{APP_ID}').Show($toast)
