// Small behaviours of the web administration pages, driven by classes and data attributes.
(function () {
    function antiforgery(element) {
        var form = element.closest('form') || document.querySelector('form');
        var token = form ? form.querySelector('input[name="__RequestVerificationToken"]') : null;
        return token ? token.value : '';
    }

    function show(element, data) {
        var result = document.getElementById(element.dataset.result);
        if (result)
            result.textContent = data === true || (data && data.success) ? 'OK' :
                (data && (data.message || data.errorMessage)) || 'Failed';
    }

    function handle(element, data) {
        if (element.dataset.fill && data)
            document.getElementById(element.dataset.fill).value = data[element.dataset.field];
        if (element.dataset.download && data)
            window.location = element.dataset.download + encodeURIComponent(data[element.dataset.field]);
        if (element.dataset.reload) {
            if (data && data.success === false)
                alert(data.errorMessage);
            window.location.reload();
        }
        show(element, data);
    }

    function post(url, body, token) {
        var headers = { 'RequestVerificationToken': token };
        return fetch(url, { method: 'POST', body: body, headers: headers, credentials: 'same-origin' })
            .then(function (r) { return r.json(); });
    }

    document.addEventListener('click', function (e) {
        var target = e.target;

        if (target.classList.contains('add-row')) {
            var container = document.getElementById(target.dataset.target);
            var url = target.dataset.url + (target.dataset.url.indexOf('?') < 0 ? '?' : '&') +
                'id=' + container.children.length;
            fetch(url, { credentials: 'same-origin' }).then(function (r) { return r.text(); })
                .then(function (html) { container.insertAdjacentHTML('beforeend', html); });
        }
        else if (target.classList.contains('remove-row')) {
            target.parentElement.remove();
        }
        else if (target.classList.contains('get-json')) {
            fetch(target.dataset.url, { credentials: 'same-origin' }).then(function (r) { return r.json(); })
                .then(function (data) { handle(target, data); });
        }
        else if (target.classList.contains('post-json')) {
            post(target.dataset.url, new FormData(), antiforgery(target))
                .then(function (data) { handle(target, data); });
        }
        else if (target.classList.contains('post-form-json')) {
            var form = target.closest('form');
            post(target.dataset.url, new FormData(form), antiforgery(target))
                .then(function (data) { handle(target, data); });
        }
        else if (target.classList.contains('leave-form')) {
            var leaving = target.closest('form');
            if (!leaving || !leaving.dataset.sessionUrl)
                return;
            e.preventDefault();
            post(leaving.dataset.sessionUrl, new FormData(leaving), antiforgery(target))
                .then(function () { window.location = target.href; });
        }
    });

    document.querySelectorAll('[data-refresh-url]').forEach(function (element) {
        setInterval(function () {
            fetch(element.dataset.refreshUrl, { credentials: 'same-origin' })
                .then(function (r) { return r.json(); })
                .then(function (data) {
                    element.querySelectorAll('[data-json]').forEach(function (field) {
                        if (data[field.dataset.json] !== undefined)
                            field.textContent = data[field.dataset.json];
                    });
                });
        }, 5000);
    });
})();
