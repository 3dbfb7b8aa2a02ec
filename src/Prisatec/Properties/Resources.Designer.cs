namespace Prisatec.Properties {
    /// <summary>
    ///   Egy lokalizált karakterláncokat, stb. kereső erősen típusos erőforrásosztály.
    /// </summary>
    // Ezt az osztályt az StronglyTypedResourceBuilder automatikusan létrehozta
    // a StronglyTypedResourceBuilder osztály egy eszközzel, például a ResGen vagy a Visual Studio.
    // Ha módosítani szeretné ezt a fájlt, szerkessze be a .ResX fájlt, majd futtassa le újból a ResGen
    // parancsot a /str opcióval, vagy hozza létre újból a VS projektet.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Visszaadja az ebben az osztályban használt, cache-elt ResourceManager példányt.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Prisatec.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Felülbírálja az aktuális szál CurrentUICulture tulajdonságát az összes
        ///   erőforrás-az erősen típusos erőforrásosztályt használó kikeresési hozzárendelés.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap beallitasok {
            get {
                object obj = ResourceManager.GetObject("beallitasok", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap beallitasok2 {
            get {
                object obj = ResourceManager.GetObject("beallitasok2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap beallitasok3 {
            get {
                object obj = ResourceManager.GetObject("beallitasok3", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap hatter {
            get {
                object obj = ResourceManager.GetObject("hatter", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap kilepes {
            get {
                object obj = ResourceManager.GetObject("kilepes", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap kilepes2 {
            get {
                object obj = ResourceManager.GetObject("kilepes2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap kilepes3 {
            get {
                object obj = ResourceManager.GetObject("kilepes3", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Egy System.Drawing.Bitmap típusú lokalizált erőforrást keres.
        /// </summary>
        internal static System.Drawing.Bitmap kitoltes {
            get {
                object obj = ResourceManager.GetObject("kitoltes", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
