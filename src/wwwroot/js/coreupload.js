/*
 * CoreUpload browser runtime: window.CoreUpload.create(element, options) turns the markup of
 * <upload-dropzone>, <upload-attachments> or an empty element (the CoreUploader component)
 * into an uploader that talks to the MapCoreUploadEndpoints routes.
 */
(function () {
    'use strict';

    var ABORTED = 'aborted';

    function splitList(value) {
        return String(value || '').split(',')
            .map(function (s) { return s.trim().toLowerCase().replace(/^\./, ''); })
            .filter(Boolean);
    }

    function formatSize(bytes) {
        if (bytes < 1024) return bytes + ' B';
        if (bytes < 1024 * 1024) return (bytes / 1024).toFixed(1) + ' KB';
        return (bytes / 1024 / 1024).toFixed(1) + ' MB';
    }

    function make(tag, className, text) {
        var node = document.createElement(tag);
        if (className) node.className = className;
        if (text != null) node.textContent = text;
        return node;
    }

    function hasFiles(e) {
        return !!e.dataTransfer && Array.prototype.indexOf.call(e.dataTransfer.types || [], 'Files') >= 0;
    }

    function create(element, options) {
        var o = options || {};
        var q = function (selector) { return element.querySelector(selector); };
        var items = [];
        var listeners = [];
        var addedNodes = [];
        var running = false;
        var paused = false;
        var runFinished = 0;

        // Endpoints beside uploadUrl: the same base the tag helpers build the delete URL from.
        var uploadUrl = o.uploadUrl || '/api/upload/upload';
        var base = uploadUrl.replace(/\/upload(\/multiple)?\/?$/i, '');
        var deleteUrl = o.deleteUrl || base + '/{fileGuid}';
        var chunkSize = o.chunkSize > 0 ? o.chunkSize : 5 * 1024 * 1024;
        var extensions = splitList(o.allowedExtensions);
        var mimeTypes = splitList(o.allowedMimeTypes);
        var showSize = !o.attachmentMode || o.showFileSize !== false;

        function listen(target, type, handler) {
            target.addEventListener(type, handler);
            listeners.push([target, type, handler]);
        }

        function add(parent, node) {
            parent.appendChild(node);
            addedNodes.push(node);
            return node;
        }

        // ---------- markup ----------
        var input = q('.cu-file-input');
        var selectButton = q('.cu-select-btn');
        var list = q('.cu-queue') || q('.cu-attachments-list');
        if (!input) {
            selectButton = add(element, make('button', 'cu-select-btn', o.buttonText || 'Select files'));
            selectButton.type = 'button';
            input = add(element, make('input', 'cu-file-input'));
            input.type = 'file';
            input.style.display = 'none';
            list = add(element, make('div', 'cu-queue'));
        }
        if (selectButton && o.buttonClass) selectButton.className += ' ' + o.buttonClass;
        input.multiple = o.multiple !== false;
        if (o.webkitdirectory) input.setAttribute('webkitdirectory', '');
        var progressBox = q('.cu-progress');
        var progressFill = q('.cu-progress-fill');
        var progressText = q('.cu-progress-text');
        var countBox = q('.cu-attachments-count');
        var hiddenField = null;
        if (o.hiddenFieldId) {
            hiddenField = document.getElementById(o.hiddenFieldId);
            if (!hiddenField) {
                hiddenField = add(element, make('input'));
                hiddenField.type = 'hidden';
                hiddenField.id = hiddenField.name = o.hiddenFieldId;
            }
        }

        function emit(name, arg) {
            if (typeof o[name] === 'function') o[name](arg);
        }

        function record(item) {
            return {
                fileId: item.fileId || '',
                fileName: item.name,
                fileSize: item.size,
                contentType: item.type || '',
                relativePath: item.relativePath || '',
                status: item.status,
                deduped: !!item.deduped
            };
        }

        function getCompleted() {
            return items.filter(function (i) { return i.status === 'complete'; }).map(record);
        }

        function completedChanged(notify) {
            var done = getCompleted();
            if (hiddenField) hiddenField.value = done.map(function (f) { return f.fileId; }).join(',');
            if (countBox) countBox.textContent = done.length ? done.length + (done.length === 1 ? ' file' : ' files') : '';
            if (notify) emit('onChange', done);
        }

        // ---------- rows ----------
        function render(item, statusText) {
            if (!item.row) {
                item.row = make('div', 'cu-file');
                if (o.showThumbnails && item.file && /^image\//.test(item.type)) {
                    var thumb = make('img', 'cu-thumb');
                    thumb.src = item.thumbUrl = URL.createObjectURL(item.file);
                    thumb.style.maxWidth = thumb.style.maxHeight = '48px';
                    item.row.appendChild(thumb);
                }
                item.row.appendChild(make('span', 'cu-file-name', item.relativePath || item.name));
                if (showSize) item.row.appendChild(make('span', 'cu-file-size', ' ' + formatSize(item.size) + ' '));
                item.statusNode = item.row.appendChild(make('span', 'cu-file-status'));
                if (list) list.appendChild(item.row);
            }
            item.row.className = 'cu-file cu-' + item.status;
            item.statusNode.textContent = statusText;
            if (item.status === 'complete' && o.removable && !item.removeButton) {
                item.removeButton = item.row.appendChild(make('button', 'cu-remove-btn', 'Remove'));
                item.removeButton.type = 'button';
                item.removeButton.addEventListener('click', function () { remove(item); });
            }
        }

        function drop(item) {
            if (item.row) item.row.remove();
            if (item.thumbUrl) URL.revokeObjectURL(item.thumbUrl);
            items.splice(items.indexOf(item), 1);
        }

        // ---------- requests ----------
        function send(item, method, url, body, headers, onProgress) {
            return new Promise(function (resolve, reject) {
                var xhr = new XMLHttpRequest();
                if (item) item.xhr = xhr;
                xhr.open(method, url);
                xhr.withCredentials = !!o.withCredentials;
                Object.keys(headers || {}).forEach(function (k) { xhr.setRequestHeader(k, headers[k]); });
                if (onProgress) xhr.upload.onprogress = function (e) { onProgress(e.loaded); };
                xhr.onload = function () {
                    var data = null;
                    try { data = JSON.parse(xhr.responseText); } catch (e) { /* not JSON */ }
                    resolve({ status: xhr.status, data: data });
                };
                xhr.onerror = function () { reject(new Error('Network error')); };
                xhr.onabort = function () { reject(ABORTED); };
                xhr.send(body);
            });
        }

        function progress(item, sent) {
            var total = item.size;
            var loaded = Math.min(sent, total);
            var percent = total > 0 ? Math.floor(loaded * 100 / total) : 100;
            if (o.showProgress !== false) {
                render(item, percent + '%');
                if (progressBox) {
                    progressBox.style.display = '';
                    if (progressFill) progressFill.style.width = percent + '%';
                    if (progressText) progressText.textContent = item.name + ' - ' + percent + '%';
                }
            }
            emit('onProgress', { fileName: item.name, percent: percent, loaded: loaded, total: total });
        }

        function fail(item, message) {
            item.status = 'error';
            render(item, message);
            emit('onError', { fileName: item.name, message: message });
        }

        function complete(item, result, deduped) {
            item.fileId = result.fileGuid;
            item.deduped = deduped;
            item.status = 'complete';
            render(item, deduped ? 'Already uploaded' : 'Uploaded');
            var file = record(item);
            if (deduped) emit('onInstantUpload', file);
            emit('onTaskComplete', file);
            completedChanged(true);
        }

        async function findExisting(item) {
            if (!o.instantUpload || !(window.crypto && crypto.subtle)) return null;
            var digest = await crypto.subtle.digest('SHA-256', await item.file.arrayBuffer());
            var hash = Array.prototype.map.call(new Uint8Array(digest), function (b) {
                return ('0' + b.toString(16)).slice(-2);
            }).join('');
            var answer = await send(item, 'GET', base + '/exists?hash=' + hash + '&size=' + item.size);
            return answer.data && answer.data.exists ? answer.data : null;
        }

        async function sendWhole(item) {
            var form = new FormData();
            form.append('file', item.file, item.name);
            if (item.relativePath) form.append('relativePath', item.relativePath);
            var answer = await send(item, 'POST', uploadUrl, form, null, function (loaded) { progress(item, loaded); });
            return answer.data || { success: false, errorMessage: 'Upload failed (HTTP ' + answer.status + ')' };
        }

        async function sendChunks(item) {
            var count = Math.max(1, Math.ceil(item.size / chunkSize));
            var stored = {};
            if (item.resumed) {
                var status = await send(item, 'GET', base + '/chunk/status?uploadId=' + item.uploadId);
                ((status.data && status.data.parts) || []).forEach(function (p) { stored[p.partNumber] = p.size; });
            }
            for (var i = 0; i < count; i++) {
                if (item.pauseRequested) throw ABORTED;
                var start = i * chunkSize;
                var end = Math.min(item.size, start + chunkSize);
                if (stored[i] === end - start) continue;
                var answer = await send(item, 'POST', base + '/chunk', item.file.slice(start, end), {
                    'X-Upload-Id': item.uploadId,
                    'X-Chunk-Index': String(i),
                    'X-Chunk-Count': String(count),
                    'X-File-Name': encodeURIComponent(item.name),
                    'X-File-Size': String(item.size)
                }, function (loaded) { progress(item, start + loaded); });
                if (!answer.data || !answer.data.ok)
                    return { success: false, errorMessage: (answer.data && answer.data.error) || 'Chunk ' + i + ' failed (HTTP ' + answer.status + ')' };
            }
            var done = await send(item, 'POST', base + '/chunk/complete', JSON.stringify({
                uploadId: item.uploadId, fileName: item.name, totalChunks: count, relativePath: item.relativePath || null
            }), { 'Content-Type': 'application/json' });
            return done.data || { success: false, errorMessage: 'Upload failed (HTTP ' + done.status + ')' };
        }

        async function uploadItem(item) {
            item.status = 'uploading';
            item.pauseRequested = false;
            render(item, 'Uploading');
            try {
                var existing = await findExisting(item);
                if (existing) return complete(item, existing, true);
                var result = await (o.chunked ? sendChunks(item) : sendWhole(item));
                if (result.success) complete(item, result, false);
                else fail(item, result.errorMessage || 'Upload failed');
            } catch (e) {
                if (e !== ABORTED) fail(item, e.message || String(e));
                else if (item.status === 'uploading') {
                    item.status = 'paused';
                    render(item, 'Paused');
                }
            } finally {
                item.xhr = null;
            }
        }

        async function run() {
            if (running) return;
            running = true;
            var next;
            while (!paused && (next = items.find(function (i) { return i.status === 'queued'; }))) {
                await uploadItem(next);
                if (next.status === 'complete') runFinished++;
            }
            running = false;
            if (progressBox && !paused) progressBox.style.display = 'none';
            if (runFinished && !paused) {
                runFinished = 0;
                emit('onQueueComplete', getCompleted());
            }
        }

        // ---------- picking ----------
        function refusal(file) {
            var taken = items.filter(function (i) { return i.status !== 'error' && i.status !== 'cancelled'; }).length;
            if (o.maxFiles > 0 && taken >= o.maxFiles) return 'Too many files (at most ' + o.maxFiles + ').';
            var ext = file.name.indexOf('.') >= 0 ? file.name.split('.').pop().toLowerCase() : '';
            if (extensions.length && extensions.indexOf(ext) < 0) return 'File type .' + ext + ' is not allowed.';
            var type = (file.type || '').toLowerCase();
            if (mimeTypes.length && !mimeTypes.some(function (m) {
                return m === type || (/\/\*$/.test(m) && type.indexOf(m.slice(0, -1)) === 0);
            })) return 'Content type ' + (type || 'unknown') + ' is not allowed.';
            if (o.maxFileSize > 0 && file.size > o.maxFileSize) return 'File is larger than ' + formatSize(o.maxFileSize) + '.';
            return null;
        }

        function addFiles(fileList) {
            var files = Array.prototype.slice.call(fileList || []);
            if (!input.multiple) files = files.slice(0, 1);
            files.forEach(function (file) {
                var item = {
                    file: file,
                    name: file.name,
                    size: file.size,
                    type: file.type,
                    relativePath: file.webkitRelativePath || '',
                    uploadId: 'cu' + Date.now().toString(36) + Math.random().toString(36).slice(2, 10),
                    status: 'queued'
                };
                var reason = refusal(file);
                items.push(item);
                if (reason) return fail(item, reason);
                render(item, 'Waiting');
                emit('onFileAdded', record(item));
            });
            if (o.autoUpload !== false) run();
        }

        function browse() { input.click(); }

        listen(input, 'change', function () {
            addFiles(input.files);
            input.value = '';
        });
        if (selectButton) listen(selectButton, 'click', browse);
        var uploadButton = q('.cu-upload-btn');
        if (uploadButton) listen(uploadButton, 'click', function () { api.upload(); });
        if (o.browseButton) {
            var external = document.querySelector(o.browseButton);
            if (external) listen(external, 'click', browse);
        }
        if (o.dropZoneMode) {
            listen(element, 'click', function (e) {
                if (!e.target.closest('button, input, a, .cu-queue')) browse();
            });
        }
        listen(element, 'dragover', function (e) {
            e.preventDefault();
            element.classList.add('cu-dragover');
        });
        listen(element, 'dragleave', function () { element.classList.remove('cu-dragover'); });
        listen(element, 'drop', function (e) {
            e.preventDefault();
            element.classList.remove('cu-dragover');
            addFiles(e.dataTransfer.files);
        });
        if (o.dropOverlay) {
            var overlay = add(document.body, make('div', 'cu-drop-overlay', o.dropOverlayText || 'Drop files to upload'));
            overlay.style.cssText = 'position:fixed;inset:0;z-index:10000;display:none;align-items:center;' +
                'justify-content:center;background:rgba(8,145,178,.2);font-size:2em';
            var depth = 0;
            var hide = function () { depth = 0; overlay.style.display = 'none'; };
            listen(window, 'dragenter', function (e) {
                if (!hasFiles(e)) return;
                depth++;
                overlay.style.display = 'flex';
            });
            listen(window, 'dragleave', function (e) { if (hasFiles(e) && --depth <= 0) hide(); });
            listen(window, 'dragover', function (e) { if (hasFiles(e)) e.preventDefault(); });
            listen(overlay, 'drop', function (e) {
                e.preventDefault();
                hide();
                addFiles(e.dataTransfer.files);
            });
        }

        // ---------- removing ----------
        async function remove(item) {
            try {
                var answer = await send(null, 'DELETE', deleteUrl.replace('{fileGuid}', encodeURIComponent(item.fileId)));
                if (answer.status < 200 || answer.status >= 300) throw new Error('Delete failed (HTTP ' + answer.status + ')');
                drop(item);
                completedChanged(true);
            } catch (e) {
                emit('onError', { fileName: item.name, message: e.message || String(e) });
            }
        }

        (o.preloadedFiles || []).forEach(function (f) {
            var item = {
                fileId: f.fileGuid || f.fileId || f.guid,
                name: f.fileName || f.name || '',
                size: f.fileSize || f.size || 0,
                type: f.contentType || '',
                status: 'complete'
            };
            items.push(item);
            render(item, 'Uploaded');
        });
        completedChanged(false);

        var api = {
            upload: function () { run(); },
            browse: browse,
            pause: function () {
                paused = true;
                items.forEach(function (i) {
                    if (i.status !== 'uploading') return;
                    // A chunked upload stops after its current part; a whole-file request is aborted.
                    if (o.chunked) i.pauseRequested = true;
                    else if (i.xhr) i.xhr.abort();
                });
            },
            resume: function () {
                paused = false;
                items.forEach(function (i) {
                    if (i.status === 'paused') {
                        i.status = 'queued';
                        i.resumed = true;
                    }
                });
                run();
            },
            cancel: function () {
                items.forEach(function (i) {
                    if (i.status !== 'queued' && i.status !== 'uploading' && i.status !== 'paused') return;
                    i.status = 'cancelled';
                    if (i.xhr) i.xhr.abort();
                    render(i, 'Cancelled');
                });
            },
            clear: function () {
                api.cancel();
                items.slice().forEach(drop);
                completedChanged(true);
            },
            getCompleted: getCompleted,
            destroy: function () {
                api.cancel();
                listeners.forEach(function (l) { l[0].removeEventListener(l[1], l[2]); });
                addedNodes.forEach(function (n) { n.remove(); });
                items.slice().forEach(drop);
            }
        };
        return api;
    }

    window.CoreUpload = { create: create };
})();
