<%@ Page Language="C#" %>
<html><body><p>The example site's own page: while the licence server does not confirm registration, the module sends the 5001 message in its place.</p></body></html>
