#!/usr/bin/env python3
"""Recomputes the <Compile Remove> list of src/Sweet_Transit.csproj.

Builds the game, puts every src file that has a compile error on the list, and repeats until the
build is clean. With --shrink it first tries the build with the list empty, so that files that
compile now leave it. Run from the repository root: python3 tools/remove-list.py [--shrink]
"""
import re, subprocess, sys

CSPROJ = 'src/Sweet_Transit.csproj'
START, END = '<!-- Source files that do not compile yet; the list only shrinks. -->\n  <ItemGroup Condition="\'$(CompileAll)\' != \'true\'">\n', '  </ItemGroup>'
ERR = re.compile(r'^/.*?/src/(.+?\.cs)\(\d+,\d+\): error ')

def read():
    text = open(CSPROJ).read()
    a = text.index(START) + len(START)
    b = text.index(END, a)
    return text, a, b, set(re.findall(r'<Compile Remove="(.+?)" />', text[a:b]))

def write(files):
    text, a, b, _ = read()
    body = ''.join(f'    <Compile Remove="{f}" />\n' for f in sorted(files))
    open(CSPROJ, 'w').write(text[:a] + body + text[b:])

def errors():
    out = subprocess.run(['dotnet', 'build', CSPROJ, '-nologo', '-clp:NoSummary', '-v:q', '-p:TreatWarningsAsErrors=false'],
                         capture_output=True, text=True).stdout
    lib_errors = [l for l in out.splitlines() if ': error ' in l and not ERR.match(l)]
    if lib_errors:
        print('\n'.join(sorted(set(lib_errors))[:40]))
        sys.exit('libraries or stubs do not build')
    return {m.group(1) for l in out.splitlines() if (m := ERR.match(l))}

_, _, _, removed = read()
old = set(removed)
if '--shrink' in sys.argv:
    removed = set()
while True:
    write(removed)
    bad = errors()
    print(f'{len(removed)} removed, {len(bad)} with errors', flush=True)
    if not bad:
        break
    removed |= bad
if removed - old:
    print('now removed that was not before:', len(removed - old))
print('left the list:', len(old - removed))
