<?xml version="1.0" encoding="UTF-8"?>
<!-- Stand-in for the game site's server status (index.php?module=server&action=status-xml). Set a server to "0" to show the server offline. -->
<ServerStatus><Group name="SolroRix"><Server name="SolroRix" loginServer="1" charServer="1" mapServer="1" playersOnline="42"/></Group></ServerStatus>
