#!/bin/sh
# Regenerates ../src/Visualization/UI/Android/Resource.designer.cs from this folder with aapt, as Xamarin.Android's build does:
# file names are lowercased for aapt, the C# names keep the case of the files.
# Needs: apt-get install -y aapt android-framework-res python3. Run from anywhere: sh 003_LorralorAssemble/Resources/generate.sh
set -e
here=$(cd "$(dirname "$0")" && pwd); tmp=$(mktemp -d)
for d in "$here"/*/; do mkdir -p "$tmp/res/$(basename "$d")"; for f in "$d"*; do cp "$f" "$tmp/res/$(basename "$d")/$(basename "$f" | tr A-Z a-z)"; done; done
mkdir "$tmp/gen"
aapt package -f -m -M "$here/../Properties/AndroidManifest.xml" -S "$tmp/res" -I /usr/share/android-framework-res/framework-res.apk -J "$tmp/gen"
python3 - "$here" "$tmp/gen/com/torvonix/runtime/R.java" > "$here/../src/Visualization/UI/Android/Resource.designer.cs" <<'PY'
import os, re, sys
here, rjava = sys.argv[1], sys.argv[2]
names = {f.rsplit('.', 1)[0].lower(): f.rsplit('.', 1)[0] for d in os.listdir(here) if os.path.isdir(os.path.join(here, d)) for f in os.listdir(os.path.join(here, d))}
kinds = {'array': 'Array', 'attr': 'Attribute', 'drawable': 'Drawable', 'id': 'Id', 'layout': 'Layout', 'string': 'String', 'xml': 'Xml'}
print('namespace Lorralor.Assemble.Visualization.UI.Android\n{\n\t[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]\n\tpublic partial class Resource\n\t{')
for kind, body in re.findall(r'static final class (\w+) \{(.*?)\}', open(rjava).read(), re.S):
    print('\t\tpublic partial class %s\n\t\t{' % kinds[kind])
    for name, value in re.findall(r'int (\w+)=(0x[0-9a-f]+);', body):
        print('\n\t\t\t// aapt resource value: %s\n\t\t\tpublic static int %s = %d;' % (value, names.get(name, name) if kind in ('drawable', 'layout') else name, int(value, 16)))
    print('\n\t\t\tprivate %s()\n\t\t\t{\n\t\t\t}\n\t\t}' % kinds[kind])
print('\t}\n}')
PY
rm -rf "$tmp"
