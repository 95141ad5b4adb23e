// Stand-in of the platform's web application: the shop with the plug-in, and the gateway stand-in in the same process.
Nop.Web.ShopApp.Build(args).Run();
